/*
 * Collects the member properties, derived attributes, xClass and xProperty condition expressions
 * and allowed xProperties in mutable collections that callers fill in place, plus one user
 * visibility SQL fragment.
 */
using System;
using System.Collections.Generic;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal class MacPropertiesContainer
	{
		private string _userVisibilityPolicySql = String.Empty;

		public Dictionary<string, Type> Properties { get; } = new Dictionary<string, Type>();

		public Dictionary<string, MacDerivedAttributeInfo> Attributes { get; } = new Dictionary<string, MacDerivedAttributeInfo>();

		public List<MethodCallExpression> IsClassifiedByXClassConditions { get; } = new List<MethodCallExpression>();

		public List<MethodCallExpression> IsXPropertyDefinedConditions { get; } = new List<MethodCallExpression>();

		/// <summary>
		/// Equality goes through PropertyInfo.IdComparer, so adding an entry it treats as equal to
		/// an existing one keeps only the first.
		/// </summary>
		public HashSet<AllowedXProperty> XProperties { get; } = new HashSet<AllowedXProperty>(PropertyInfo.IdComparer);

		public string UserVisibilityPolicySql
		{
			get => _userVisibilityPolicySql;

			set
			{
				// The first non-blank assignment sticks: setting "A" then "B" leaves "A", while
				// null or whitespace leaves the field open for a later set.
				if (String.IsNullOrWhiteSpace(_userVisibilityPolicySql))
				{
					_userVisibilityPolicySql = value;
				}
			}
		}
	}
}
