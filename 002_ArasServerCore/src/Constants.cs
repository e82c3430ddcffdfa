/*
 * Holds the server core's shared literals: string names for functions, scripts, schemas and
 * request headers, plus sets and regular expressions that classify property names, actions and
 * relationship behaviors. Every member is static or const, so the sets and regexes are built once,
 * when the class is first used, and then shared by all callers. Each regex alternative is anchored
 * with ^ and $, so it matches a whole value and never a substring. The nested classes pair an
 * attribute or header name with the string flag values that go with it.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aras.Server.Core
{
    internal static class Constants
    {
        internal const string CanGet = "9";
        internal const string GetPermsFuncName = "GetPermissions";
        internal const string EvaluatePermissionsFuncName = "EvaluatePermissions";
        /// <summary>
        /// Unlike its neighbours, this value is upper case, matching the spelling of SQL Server's
        /// built-in STRING_SPLIT function.
        /// </summary>
        internal const string GenerateStringSplitFuncName = "STRING_SPLIT";
        internal const string GenerateTableOfIdsFuncName = "GenerateTableOfIDs";
        internal const string GenerateTableOfValsFuncName = "GenerateTableOfValues";
        internal const string CreateIdListTableType = "CreateIdListTableType";
        internal const string CreateIdKeyedNameTableType = "CreateIdKeyedNameTableType";
        internal const string CreateIdDateTimeValueTableType = "CreateIdDateTimeValueTableType";
        internal const string CreateIdMapTableType = "CreateIdMapTableType";
        internal const string CreateIdPairTableType = "CreateIdPairTableType";
        internal const string CreateApplicationSchemaAndActiveUserTableName = "CreateApplicationSchemaAndActiveUserTable";
        internal const string CreateLockedUserTableInApplicationSchemaName = "CreateLockedUserTableInApplicationSchema";
        internal const string CreateProtectedSchemaAndVariableTableName = "CreateProtectedSchemaAndVariableTable";
        internal const string CreateXpSchemaAndxPropertyValuesTableName = "CreateXpSchemaAndxPropertyValuesTableName";
        internal const string CreateSecuredSchema = "CreateSecuredSchema";
        internal const string CreateStatisticsTableName = "CreateStatisticsTable";
        internal const string ParseEnvironmentAttributesFunctionName = "ParseEnvironmentAttributes";
        internal const string CreateIdentityListTablesScriptName = "CreateIdentityListTables";
        internal const string CreateAccessAliasGroupTypeViewScriptName = "CreateAccessAliasGroupTypeView";
        internal const string CreateAccessTeamRoleSystemTypeViewScriptName = "CreateAccessTeamRoleSystemTypeView";
        internal const string CreateScheduledJobsTableScriptName = "CreateScheduledJobsTable";
        /// <summary>
        /// The schema names below are lower-case plain strings, and each has a matching
        /// Create...Schema constant where one exists.
        /// </summary>
        internal const string ApplicationScheme = "application";
        internal const string InnovatorScheme = "innovator";
        internal const string SecuredScheme = "secured";
        internal const string ProtectedScheme = "protected";
        internal const string TokenprotectedScheme = "tokenprotected";
        internal const string CreateTokenProtectedSchema = "CreateTokenProtectedSchema";
        internal const string GetProtectionTokenFunctionName = "getProtectionToken";
        internal const string ValidateUserByLoginNameAndHashedPasswordFunctionName = "ValidateUserByLoginNameAndHashedPassword";
        internal const string ValidateUserByUserIdAndHashedPasswordFunctionName = "ValidateUserByUserIdAndHashedPassword";
        internal const string ValidateUserByUserIdAndHashedESignatureFunctionName = "ValidateUserByUserIdAndHashedESignature";
        internal const string ValidateUserByLogNameAndPasswordHashLockoutStrategyFunctionName = "ValidateUserByLogNameAndPasswordHashLockoutStrategy";
        internal const string ProtectedVariableFunctionName = "ProtectedVariable";
        internal const string InsertProtectedVariableFunctionName = "InsertProtectedVariable";
        internal const string UpdateProtectedVariableFunctionName = "UpdateProtectedVariable";
        internal const string DeleteProtectedVariableFunctionName = "DeleteProtectedVariable";
        internal const string DenySelectOnTableColumnFunctionName = "DenySelectOnTableColumn";
        internal const string RevokeSelectOnTableColumnFunctionName = "RevokeSelectOnTableColumn";
        internal const string AlterTableColumnFunctionName = "AlterTableColumn";
        internal const string AddTableColumnFunctionName = "AddTableColumn";
        internal const string DropTableColumnFunctionName = "DropTableColumn";
        internal const string AddMultiLingualColumnsFunctionName = "AddMultiLingualColumns";
        internal const string GetFileContainerItemFuncName = "GetFileContainerItem";
        internal const string GetFileContainerItemExcludeRepresentationFileFuncName = "GetFileContainerItem_ExcludeRepresentationFile";
        internal const string GetSSVCItemFuncName = "GetSSVCItem";
        internal const string ArasDocumentMsOffice = "Aras.Document.MS-Office";
        /// <summary>
        /// The frozen set is exposed as ICollection, but it is read-only, so Add or Remove throws
        /// NotSupportedException. Contains uses default string equality, which is case-sensitive,
        /// so "ID" is not found.
        /// </summary>
        internal static readonly ICollection<string> AlwaysDiscoverableProperties = new[]
        {
            "id",
            "config_id",
            "keyed_name"
        }.ToFrozenSet();
        /// <summary>
        /// Static field initializers run in textual order, and this list must come before
        /// SystemProperties. If the two were swapped, the Select below would see null and the type
        /// initializer would fail.
        /// </summary>
        internal static IEnumerable<string> SystemPropertiesList = new List<string>
        {
            "classification", "keyed_name", "id", "created_by_id", "created_on", "modified_by_id", "modified_on", "current_state", "state", "locked_by_id",
            "is_current", "major_rev", "minor_rev", "is_released", "not_lockable", "css", "source_id", "related_id", "behavior", "sort_order",
            "config_id", "new_version", "generation", "permission_id", "managed_by_id", "owned_by_id", "itemtype", "release_date", "effective_date",
            "superseded_date", "team_id"
        };

        /// <summary>
        /// The names are joined as "^classification$|^keyed_name$|^id$|...". They hold only letters
        /// and underscores, so no escaping is needed. With IgnoreCase, "Created_On" matches, but
        /// "created_on_x" does not. The pattern is fixed when the class initializes, so later
        /// changes to the list have no effect on it.
        /// </summary>
        internal static Regex SystemProperties = new Regex(string.Join("|", SystemPropertiesList.Select(p => $"^{p}$")),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches only the exact name "id" in any case. It is not built with the Compiled option,
        /// unlike most of its neighbours.
        /// </summary>
        internal static Regex AutoGeneratedColumns = new Regex("^id$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Requires a letter or underscore first, then letters, digits or underscores. "_x1" and
        /// "Name2" pass, while "2abc", "a-b" and the empty string fail.
        /// </summary>
        internal static Regex SysValidPropNameRe = new Regex("^[a-z_][a-z0-9_]*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// There is no IgnoreCase here, so "add" matches and "Add" does not. The same holds for the
        /// behaviors on the next line.
        /// </summary>
        internal static Regex SysAddLikeActions = new Regex("^add$|^create$|^merge$", RegexOptions.Compiled);
        internal static Regex PossibleRelationshipBehaviors = new Regex("^float$|^fixed$|^hard_float$|^hard_fixed$", RegexOptions.Compiled);
        /// <summary>
        /// List.Contains uses ordinal string equality, so only the exact spellings "Member" and
        /// "Access" match.
        /// </summary>
        internal static readonly IList<string> RelationshipTypesThatMustHaveRelatedId = new List<string> { "Member", "Access" };
        /// <summary>
        /// Pairs an attribute name with its "1"/"0" flag values. The private constructor stops
        /// instances from being created even though the class is not static.
        /// </summary>
        internal class DoGetItemAttribute
        {
            #pragma warning disable CA1707
            internal const string Name = "doGetItem";
            internal const string DoGet = "1";
            internal const string DoNotGet = "0";
            #pragma warning restore CA1707

            private DoGetItemAttribute() { }
        }

        /// <summary>
        /// Holds the same name-plus-flag layout as DoGetItemAttribute, for the
        /// skip-check-item-usage attribute.
        /// </summary>
        internal class SkipCheckItemUsageAttribute
        {
            #pragma warning disable CA1707
            internal const string Name = "skipCheckItemUsage";
            internal const string DoSkip = "1";
            internal const string DoNotSkip = "0";
            #pragma warning restore CA1707
        }

        internal static class DataTypes
        {
            /// <summary>
            /// A scale of 0 means no digits after the decimal point.
            /// </summary>
            internal const int DefaultPrecision = 38;
            internal const int DefaultScale = 0;
        }

        internal static class IgnoreSetStartLcAttribute
        {
            #pragma warning disable CA1707
            /// <summary>
            /// Here "1" means the start-state setting is ignored and "0" means it is applied.
            /// </summary>
            internal const string Name = "ignoreSetStartLcState";
            internal const string Ignore = "1";
            internal const string Set = "0";
            #pragma warning restore CA1707
        }

        internal static class ReadonlyRequest
        {
            /// <summary>
            /// The header name is kept as a constant so that writers and readers of the header
            /// spell it identically.
            /// </summary>
            internal const string ReadonlyRequestHeaderName = "Aras-Request-ReadOnly";
        }

        internal static class SnapshotIsolation
        {
            internal const string ForceIsolationLevelHeaderName = "Aras-Set-Isolation-Level";
        }
    }
}
