/*
 * Stores objects against class-structure nodes in two parallel lists, the node at index i and its
 * object at the same index. AddObject silently drops an object whose classification is not in the
 * structure. GetObjects returns the objects stored at the requested class and at each of its
 * ancestors, so an object filed on the root applies to every class.
 */
using System;

namespace Aras.Server.Core
{
	[Serializable()]
	class ClassableItems
	{
		[NonSerialized()]
		protected System.Collections.ArrayList classStructs = [];
		protected System.Collections.ArrayList Objs4ClassStructs = [];
		[field: NonSerialized()]
		internal ClassStructure ClassStructure { get; }
		
		internal ClassableItems(ClassStructure classStructure)
		{
			if (classStructure is null) throw new ArgumentException("ClassStructure must not be nothing");
			ClassStructure = classStructure;
		}
		
		protected void AddObject(string classification, object obj)
		{
			ClassStructureItem? ii = ClassStructure.Item(classification);
			if (ii is null) return;

			classStructs.Add(ii);
			Objs4ClassStructs.Add(obj);
		}
		
		protected System.Collections.ArrayList GetObjects(string classification)
		{
			System.Collections.ArrayList result = [];
			ClassStructureItem? itm = ClassStructure.Item(classification);
			if (itm != null)
			{
				ClassStructureItem[] classStructItems = [..ClassStructure.Items];
				// Goes through the set backwards and keeps nodes that are the requested class or
				// its ancestors. For each such node it collects every object stored there in
				// insertion order; for example, a request for "Doc/Spec" also returns objects
				// filed on "Doc" and on the root.
				for (int i = classStructItems.Length - 1; i >= 0; i += -1)
				{
					if (ClassStructure.LtOrEq(classStructItems[i], itm))
					{
						int index = classStructs.IndexOf(classStructItems[i]);
						while (index > -1)
						{
							result.Add(Objs4ClassStructs[index]);
							index = classStructs.IndexOf(classStructItems[i], index + 1);
						}
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Counts stored objects, not distinct classes; two objects on one class count as two.
		/// </summary>
		internal int Count => classStructs.Count;
	}
}
