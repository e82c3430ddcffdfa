/*
 * Runs a fixed list of embedded SQL scripts that set up schemas, tables, table types and two
 * access views, all inside the database's privileged-user context. `Rebuild` wraps `RunSqlScripts`
 * in `ExecuteAsPrivilegedUser`. `RunSqlScripts` first asks the version getter whether the older
 * permission evaluation is active and, if so, drops the access views and skips recreating them.
 * Each script is read raw from the DatabaseOwnerInternalSqlModules resource folder, with no
 * placeholder substitution and no existence check in C#. It is then executed with parameters
 * chosen by its module name, so whether a rerun is harmless depends on the script itself.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal class DatabaseOwnerInternalSqlModule : InternalSqlModuleBase
    {
        /// <summary>
        /// Decides whether the access views are dropped and skipped; its `GetVersion` yields only
        /// "1" or "2".
        /// </summary>
        private readonly IEvaluatePermissionsVersionGetter _evaluatePermissionsVersionGetter;
        private readonly IDatabase _database;

        /// <summary>
        /// Scripts run in this list order. The two view entries are skipped whenever the version is
        /// "1".
        /// </summary>
        private readonly IEnumerable<string> _databaseOwnerInternalSqlModule = new List<string>
        {
            "CreateProtectedSchemaAndVariableTable",
            "CreateApplicationSchemaAndActiveUserTable",
            "CreateLockedUserTableInApplicationSchema",
            "CreateIdListTableType",
            "CreateIdKeyedNameTableType",
            "CreateIdDateTimeValueTableType",
            "CreateSecuredSchema",
            "CreateStatisticsTable",
            "CreateXpSchemaAndxPropertyValuesTableName",
            "CreateTokenProtectedSchema",
            "CreateIdMapTableType",
            "CreateIdPairTableType",
            "CreateIdentityListTables",
            "CreateAccessAliasGroupTypeView",
            "CreateAccessTeamRoleSystemTypeView",
            "CreateScheduledJobsTable",
        };

        /// <summary>
        /// Folder segment of the embedded resource name used to locate each script in this list.
        /// </summary>
        protected override string ModuleDirectoryName { get; } = "DatabaseOwnerInternalSqlModules";

        public DatabaseOwnerInternalSqlModule(IEvaluatePermissionsVersionGetter evaluatePermissionsVersionGetter, IDatabase database)
        {
            _evaluatePermissionsVersionGetter = evaluatePermissionsVersionGetter;
            _database = database;
        }

        public override void Rebuild()
        {
            RebuildSqlModulesWithDbOwnerPrivileges();
        }

        private void RebuildSqlModulesWithDbOwnerPrivileges()
        {
            // Taken once so the privileged wrapper and the scripts inside it use the same
            // `InnovatorDatabase`.
            var innovatorDatabase = _database.InnDatabase;

            innovatorDatabase.ExecuteAsPrivilegedUser(() =>
            {
                RunSqlScripts(innovatorDatabase);
            });
        }

        internal void RunSqlScripts(InnovatorDatabase innovatorDatabase)
        {
            // True unless the stored variable is exactly "2"; null or any other value also makes
            // it true.
            var dropAccessViews = _evaluatePermissionsVersionGetter.GetVersion() == "1";

            // Only the first view's existence is checked; the two views are dropped together as a
            // pair.
            if (dropAccessViews && innovatorDatabase.ViewExists("ACCESS_ALIAS_GROUP_TYPE"))
            {
                innovatorDatabase.ExecuteSQL($"DROP VIEW [innovator].[ACCESS_ALIAS_GROUP_TYPE]");
                innovatorDatabase.ExecuteSQL($"DROP VIEW [innovator].[ACCESS_TEAM_ROLE_SYSTEM_TYPE]");
            }

            foreach (var sqlModuleName in _databaseOwnerInternalSqlModule)
            {
                // With version "1" the views stay absent after the drop above, because their
                // creation scripts are not run.
                if (dropAccessViews && (sqlModuleName == "CreateAccessAliasGroupTypeView" || sqlModuleName == "CreateAccessTeamRoleSystemTypeView"))
                {
                    continue;
                }

                var parameters = GetSqlModuleParameters(sqlModuleName);
                // Uses the raw resource text, so `$...$` tokens in these scripts are not replaced
                // as they are for function modules.
                var sqlModuleScript = GetSqlModuleBodyFromResources(sqlModuleName);

                innovatorDatabase.ExecuteSQL(sqlModuleScript, parameters);
            }
        }

        protected override InnovatorDBCommandParameterCollection GetSqlModuleParameters(string sqlModuleName)
        {
            var dbCmdCollection = new InnovatorDBCommandParameterCollection();
            switch (sqlModuleName)
            {
                case "CreateProtectedSchemaAndVariableTable":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_protected", InnovatorDataType.string_, "protected");
                    dbCmdCollection.Add("@str_VARIABLE", InnovatorDataType.string_, "VARIABLE");
                    break;
                // The only case passing three names: schema "xp", a main table and a
                // flatten-matrix table.
                case "CreateXpSchemaAndxPropertyValuesTableName":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_schemaName", InnovatorDataType.string_, "xp");
                    dbCmdCollection.Add("@str_mainTableName", InnovatorDataType.string_, "xPropertyValues");
                    dbCmdCollection.Add("@str_flattenTableName", InnovatorDataType.string_, "XCLASS_XPROPERTY_FLATTEN_MATRIX");
                    break;
                case "CreateIdListTableType":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_type", InnovatorDataType.string_, "IdListTableType");
                    break;
                case "CreateIdKeyedNameTableType":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_type", InnovatorDataType.string_, "IdKeyedNameTableType");
                    break;
                case "CreateIdDateTimeValueTableType":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_type", InnovatorDataType.string_, "IdDateTimeValueTableType");
                    break;
                case "CreateIdMapTableType":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_type", InnovatorDataType.string_, "IdMapTableType");
                    break;
                case "CreateIdPairTableType":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_type", InnovatorDataType.string_, "IdPairTableType");
                    break;
                case "CreateApplicationSchemaAndActiveUserTable":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_application", InnovatorDataType.string_, "application");
                    dbCmdCollection.Add("@str_ACTIVEUSER", InnovatorDataType.string_, "ACTIVEUSER");
                    break;
                case "CreateLockedUserTableInApplicationSchema":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_application", InnovatorDataType.string_, "application");
                    dbCmdCollection.Add("@str_LOCKEDUSER", InnovatorDataType.string_, "LOCKEDUSER");
                    break;
                case "CreateSecuredSchema":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_schemaName", InnovatorDataType.string_, "secured");
                    break;
                case "CreateStatisticsTable":
                    dbCmdCollection.Add("@int_one", InnovatorDataType.integer_, 1);
                    dbCmdCollection.Add("@str_application", InnovatorDataType.string_, "application");
                    dbCmdCollection.Add("@str_STATISTICS", InnovatorDataType.string_, "STATISTICS");
                    break;
                // Gets only the schema name, with no `@int_one` and no table name.
                case "CreateIdentityListTables":
                    dbCmdCollection.Add("@str_application", InnovatorDataType.string_, "application");
                    break;
                case "CreateScheduledJobsTable":
                    dbCmdCollection.Add("@str_application", InnovatorDataType.string_, "application");
                    dbCmdCollection.Add("@str_SCHEDULED_JOBS", InnovatorDataType.string_, "SCHEDULED_JOBS");
                    break;
            }

            return dbCmdCollection;
        }
    }
}
