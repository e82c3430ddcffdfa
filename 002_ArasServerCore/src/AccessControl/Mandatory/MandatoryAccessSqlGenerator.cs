/*
 * Builds mandatory access SQL for an item type from a sequence of policies. Each policy, with its
 * position, becomes a CROSS APPLY block aliased [mac_i] that computes id_$_permission through a
 * CASE on @type. Each block's conditions come from MacConditionCompiler, whose join clauses are
 * gathered into a set. GenerateSql places the joins and the concatenated blocks into the outer
 * template. It returns them in an AccessControlStatement together with the list of permission
 * column references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal sealed class MandatoryAccessSqlGenerator: IAccessSqlGenerator<IEnumerable<MacPolicy>>
	{
		private const String MandatoryAccessCalculatingTemplate = @"/* Mandatory access control */
JOIN [innovator].[User] AS [user] ON [user].id = @cur_user_id
{0}
OUTER APPLY [innovator].[ParseEnvironmentAttributes](@env_attrs) [attribute]
{1}";

		/// <summary>
		/// {0} is the exempt identity test, {1} to {5} the compiled Get, Discover,
		/// ShowPermissionWarning, Update and Delete conditions, {6} the alias. Branch order
		/// matters: for can_discover a matching Get condition yields 9 before Discover can yield 1.
		/// can_change_access always yields 9 and any other type yields 0.
		/// </summary>
		private const String MacPolicyPermissionEvaluateTemplate = @"CROSS APPLY (
	SELECT [id_$_permission] = CASE
		WHEN (@type = 'can_get' AND
			({0} OR
			{1})) THEN 9
		WHEN (@type = 'can_discover' AND
			({0} OR
			{1})) THEN 9
		WHEN (@type = 'can_discover' AND
			({0} OR
			{2})) THEN 1
		WHEN (@type = 'show_permissions_warning' AND
			({0} OR
			{3} OR {1} OR {2})) THEN 9
		WHEN (@type = 'can_update' AND
			({0} OR
			{4})) THEN 9
		WHEN (@type = 'can_delete' AND
			({0} OR
			{5})) THEN 9
		WHEN (@type = 'can_change_access') THEN 9
		ELSE 0
	END
) {6}";

		private readonly MacConditionCompiler _macConditionCompiler;

		public MandatoryAccessSqlGenerator(MacConditionCompiler macConditionCompiler)
		{
			_macConditionCompiler = macConditionCompiler;
		}

		public AccessControlStatement GenerateSql(ItemTypeInfo itemType, IEnumerable<MacPolicy> macPolicies)
		{
			List<(String macSubquery, String macTables, ISet<String> macWheres)> macHunks = macPolicies
				.Select((p, i) => GenerateMacPolicySql(itemType, p, i))
				.ToList();

			// With no policies the result is null rather than an empty statement, so callers must
			// handle null.
			if (!macHunks.Any())
			{
				// Nothing to write. Just return.
				return null;
			}

			List<String> macSubqueries = macHunks
				.Select(s => s.macSubquery)
				.ToList();

			// Join clauses are deduplicated across all policies, so each compiled join appears
			// once, compared ignoring case.
			String macWheres = string.Join("\r\n", macHunks.SelectMany(s => s.macWheres).Distinct(StringComparer.OrdinalIgnoreCase));
			// Blocks are joined with no separator in policy order, so position i in macSubqueries
			// refers to alias [mac_i].
			String macTables = String.Join(string.Empty, macHunks.Select(s => s.macTables));

			String macFilterSql = String.Format(
				CultureInfo.InvariantCulture,
				MandatoryAccessCalculatingTemplate,
				macWheres,
				macTables.ToString());

			return new AccessControlStatement(macSubqueries, macFilterSql);
		}

		private (String permissionAlias, string table, ISet<String> requiredWheres) GenerateMacPolicySql(ItemTypeInfo itemType, MacPolicy macPolicy, Int32 index)
		{
			// One set is shared by all five condition compilations of this policy, so a join
			// needed by several conditions is kept once.
			var requiredJoins = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
			var tableAlias = GetMacPolicyTableAlias(index);

			var macPermissionSql = String.Format(
				CultureInfo.InvariantCulture,
				MacPolicyPermissionEvaluateTemplate,
				GenerateExemptIdentitiesSql(macPolicy),
				GetSqlByMacCondition(itemType, macPolicy.Get, requiredJoins),
				GetSqlByMacCondition(itemType, macPolicy.Discover, requiredJoins),
				GetSqlByMacCondition(itemType, macPolicy.ShowPermissionWarning, requiredJoins),
				GetSqlByMacCondition(itemType, macPolicy.Update, requiredJoins),
				GetSqlByMacCondition(itemType, macPolicy.Delete, requiredJoins),
				tableAlias);

			// For index 0 this returns "[mac_0].id_$_permission".
			return (GetMacPolicyPermissionValueAlias(tableAlias), macPermissionSql, requiredJoins);
		}

		private string GetSqlByMacCondition(ItemTypeInfo itemType, MacCondition macCondition, ISet<String> requiredJoins)
		{
			// The compiled joins are merged into the caller's set, and only the condition SQL is
			// returned for the template.
			var compiled = _macConditionCompiler.Compile(macCondition, itemType);
			requiredJoins.UnionWith(compiled.JoinStatements);

			return compiled.Sql;
		}

		private static String GetMacPolicyTableAlias(Int32 index) => FormattableString.Invariant($"[mac_{index}]");

		private static String GetMacPolicyPermissionValueAlias(String tableAlias) => FormattableString.Invariant($"{tableAlias}.id_$_permission");

		private static String GenerateExemptIdentitiesSql(MacPolicy policy)
		{
			// Each exempt identity id is escaped and searched for in @identity_list with binary
			// collation, and the tests are ORed together. With no exemptions, "1 = 0" never
			// matches, so no CASE branch passes through the exemption alone.
			if (policy.ExemptIdentities.Any())
			{
				String compare = String.Join(
					" OR\r\n\t\t\t",
					policy.ExemptIdentities.Select(i => FormattableString.Invariant(
						$"EXISTS(SELECT * FROM (SELECT CHARINDEX(N'{SqlQueryHelper.EscapeString(i.Id)}' COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0)")));

				return FormattableString.Invariant($"({compare})");
			}

			return "1 = 0";
		}
	}
}
