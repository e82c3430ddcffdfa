/*
 * Builds a SQL CROSS APPLY clause that yields one permission value column, id_$_permission, from
 * the identifiers of OR and AND access statements. When there is only one identifier in total, its
 * value is passed straight through. Otherwise a CASE gives 9 or 1 for get and discover requests
 * and 9 or 0 for other request types, reading the request type from an @type parameter. Conditions
 * come from per-identifier level checks: AND identifiers are joined with AND, and the OR
 * identifiers form one parenthesised disjunction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core.AccessControl
{
	internal sealed class AccessLevelCombiningSqlGenerator
	{
		private const string AccessLevelCombiningTemplate = "CROSS APPLY (SELECT id_$_permission = {0}) permission_value";

		private const string SeveralAccessLevelsCombiningTemplate = @"CROSS APPLY (
	SELECT id_$_permission = CASE
		WHEN ((@type = 'can_get' OR @type = 'can_discover') AND ({0})) THEN 9
		WHEN ((@type = 'can_get' OR @type = 'can_discover') AND ({1})) THEN 1
		WHEN ({2}) THEN 9
		ELSE 0
	END
) permission_value";

		public static string GenerateSql(IReadOnlyList<AccessControlStatement> orStatements,
			IReadOnlyList<AccessControlStatement> andStatements)
		{
			if (orStatements.Count == 0 && andStatements.Count == 0)
			{
				throw new ArgumentException("No access statements.");
			}

			var orIdentifiers = orStatements.SelectMany(s => s.Identifiers).ToList();
			var andIdentifiers = andStatements.SelectMany(s => s.Identifiers).ToList();

			// When there is exactly one identifier across both lists, the level is passed through.
			// For example, one OR statement with identifier p1 gives CROSS APPLY (SELECT
			// id_$_permission = p1) permission_value.
			if (orIdentifiers.Count + andIdentifiers.Count == 1)
			{
				var identifier = orIdentifiers.Concat(andIdentifiers).Single();

				return string.Format(CultureInfo.InvariantCulture, AccessLevelCombiningTemplate, identifier);
			}

			return string.Format(
				CultureInfo.InvariantCulture,
				SeveralAccessLevelsCombiningTemplate,
				AccessLevelIsGreaterOrEqualThan(9, orStatements, andStatements),
				AccessLevelIsGreaterOrEqualThan(1, orStatements, andStatements),
				AccessLevelIsGreaterOrEqualThan(9, orStatements, andStatements));
		}

		private static string AccessLevelIsGreaterOrEqualThan(int accessLevel,
			IEnumerable<AccessControlStatement> orStatements, IEnumerable<AccessControlStatement> andStatements)
		{
			var orStatementsConditions = orStatements.SelectMany(s => s.Identifiers)
				.Select(identifier => CheckAccessLevelConditionSql(identifier, accessLevel));
			var andStatementsConditions = andStatements.SelectMany(s => s.Identifiers)
				.Select(identifier => CheckAccessLevelConditionSql(identifier, accessLevel));

			// For AND ids a and b and OR ids c and d at level 9, this yields (a >= 9) AND (b >= 9)
			// AND (c >= 9 OR d >= 9); with no OR ids the OR group is dropped.
			return string.Join(" AND ", andStatementsConditions.Concat(orStatementsConditions.Any() ? new List<string> {string.Join(" OR ", orStatementsConditions)} : new List<string>()).Select(c => FormattableString.Invariant($"({c})")));
		}

		private static string CheckAccessLevelConditionSql(string identifier, int accessLevel)
		{
			return FormattableString.Invariant($"{identifier} >= {accessLevel}");
		}
	}
}
