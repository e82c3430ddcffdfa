using System.Collections.Generic;

namespace Aras.Server.Core
{
	/// <summary>
	/// Represents a node within a classification tree hierarchy.
	/// Encapsulates the relationship between a parent node and its child nodes.
	/// </summary>
	internal class XClassificationTreeHierarchy
	{
		/// <summary>
		/// The unique identifier of this class node.
		/// </summary>
		internal string ClassId { get; }

		/// <summary>
		/// The unique identifier of the parent class node.
		/// </summary>
		internal string ParentClassId { get; }

		/// <summary>
		/// Identifiers of immediate child class nodes.
		/// </summary>
		internal List<string> ChildClassesIds { get; }

		/// <summary>
		/// Starts with no children; callers fill ChildClassesIds after the node is created.
		/// </summary>
		internal XClassificationTreeHierarchy(string classId, string parentClassId)
		{
			ClassId = classId;
			ParentClassId = parentClassId;
			ChildClassesIds = new List<string>();
		}
	}
}
