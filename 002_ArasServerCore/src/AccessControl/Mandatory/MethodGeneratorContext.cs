/*
 * Bundles per-generation state: a set of join statement strings, an item type, and whether a NOT
 * expression is present; the set is shared by reference.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal class MethodGeneratorContext
	{
		public HashSet<string> JoinStatements { get; }
		public ItemTypeInfo ItemTypeInfo { get; }
		public bool ContainsNotExpression { get; }

		public MethodGeneratorContext(HashSet<string> joinStatements, ItemTypeInfo itemTypeInfo, bool containsNotExpression)
		{
			JoinStatements = joinStatements;
			ItemTypeInfo = itemTypeInfo;
			ContainsNotExpression = containsNotExpression;
		}
	}
}
