/*
 * Walks a policy condition expression and records whether it refers to a given item attribute
 * name. The name is compared case-insensitively against property references and Any/All nodes; all
 * other node kinds are left to the empty base visitor.
 */
using System;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;

namespace Aras.Server.Core.AccessControl.Mandatory.Validation
{
	internal class IsItemAttributeUsedInPolicyVisitor : ExpressionVisitorEmpty
	{

		private readonly string _wantedItemAttributeName;

		
		/// <summary>
		/// Latches: once true, later visits return early, so a later non-matching node cannot reset
		/// it to false.
		/// </summary>
		public bool IsUsed { get; private set; }

		public IsItemAttributeUsedInPolicyVisitor(string itemAttributeName)
		{
			_wantedItemAttributeName = itemAttributeName;
		}

		public override void Visit(Property value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (IsUsed)
			{
				return;
			}

			// A property node matches on its query item property name; for example, "Owner"
			// matches "owner".
			IsUsed = string.Equals(value.QueryItemProperty.Name, _wantedItemAttributeName,
				StringComparison.OrdinalIgnoreCase);
		}

		public override void Visit(Any value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (IsUsed)
			{
				return;
			}

			// Any and All nodes match on PropertyName, with the same case-insensitive rule.
			IsUsed = string.Equals(value.PropertyName, _wantedItemAttributeName,
				StringComparison.OrdinalIgnoreCase);
		}
		public override void Visit(All value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (IsUsed)
			{
				return;
			}

			IsUsed = string.Equals(value.PropertyName, _wantedItemAttributeName,
				StringComparison.OrdinalIgnoreCase);
		}
	}
}
