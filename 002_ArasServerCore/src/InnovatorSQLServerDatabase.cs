/*
 * Builds and runs the SQL Server versions of the database operations the base InnovatorDatabase
 * defines. At construction, connection settings become three connection strings and three
 * InnovatorSQLServerDatabaseInteractor objects (privileged, regular and identity list). Most
 * queries and DDL go through CreateCommand, ExecuteSQL or ExecuteSelectCommand on whichever
 * interactor is active. Identifiers are quoted with QuoteName or SqlQueryHelper, and values are
 * mostly sent as command parameters. Server facts are cached in fields after the first lookup.
 * GetNextSequenceValue runs in a second instance of this class with its own serializable
 * transaction, and the pk, ind, un and fk name generators all take their numbers from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ConfigSections;
using Aras.Server.Core.DBClasses;
using Aras.Veracode;
using Aras.VisualBasic.CompilerServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Aras.Server.Core
{
    /// <summary>
    /// Most DDL methods first check that the target exists and return quietly if it does not. Names
    /// are quoted before they go into SQL text, and lookups mostly query catalog views through
    /// parameters.
    /// </summary>
    public class InnovatorSQLServerDatabase : InnovatorDatabase
    {
        /// <summary>
        /// String.Format fills {0} with the function name and {1} with the body SELECT. The six
        /// parameters are the fixed signature of every secured function.
        /// GetPolymorphicPermissionClause calls member functions with these same six arguments in
        /// this order, so this list and that call must change together.
        /// </summary>
        private const string SecuredFunctionTemplate = @"CREATE FUNCTION [secured].{0}
(
	@type VARCHAR(32),
	@identity_list VARCHAR(MAX),
	@identity_list_id CHAR(32),
	@cur_user_id CHAR(32),
	@perms_having_can_get NVARCHAR(MAX),
	@env_attrs XML
)
RETURNS TABLE
AS
RETURN
(
	{1}
)";
        /// <summary>
        /// Kept after construction so GetNextSequenceValue can build a second instance with exactly
        /// the same settings.
        /// </summary>
        private readonly DbConnectionConfig _dbConnectionConfig;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// Passed into all three connection strings and interactors in Initialize. The public
        /// constructor leaves it at the enum default, ReadWrite. The internal constructor keeps a
        /// ReadOnly request only when the configuration allows read-only connections.
        /// </summary>
        private ApplicationIntent _applicationIntent;
        /// <summary>
        /// PrepareConnectionString writes each of these three names into its connection string as
        /// Application Name, replacing any name given in the configured string. The server can then
        /// tell the three kinds of session apart, and the different strings also keep their pools
        /// separate.
        /// </summary>
        private const string _applicationNameOfRegularConnection = "Aras Innovator (Regular)";
        private const string _applicationNameOfPrivilegedConnection = "Aras Innovator (Privileged)";
        private const string _applicationNameOfIdnetityListManagerConnection = "Aras Innovator (IdentityList)";

        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        private const string DefaultPermissionClause =
            @"
	SELECT item.*, gdp.id_$_permission
	FROM innovator.{instance_data} item
	CROSS APPLY (
		SELECT id_$_permission = CASE
			WHEN CHARINDEX(item.PERMISSION_ID COLLATE Latin1_General_BIN2, @perms_having_can_get) > 0 THEN '9'
			ELSE (SELECT p FROM innovator.EvaluatePermissions(@type, item.PERMISSION_ID, item.created_by_id, item.managed_by_id, item.owned_by_id, item.team_id, @identity_list, @identity_list_id, @cur_user_id, /*Creator*/ '8FE5430B42014D94AE83246F299D9CC4', /*Manager*/ '9200A800443E4A5AAA80D0BCE5760307', /*Owner*/ '538B300BB2A347F396C436E9EEE1976C'))
		END
	) gdp
	WHERE gdp.id_$_permission > 0";

        /// <summary>
        /// These four cache fields stay null until their property is first read. A null result from
        /// GetServerProperty leaves a field null, so the next read queries the server again.
        /// </summary>
        private string _instanceName;
        private string _engineEdition;
        private string _computerNamePhysicalNetBios;
        private string _databaseServerName;
        /// <summary>
        /// ExecuteSelectCommand adds OPTION(RECOMPILE) to a paged query when the caller's original
        /// offset is larger than this value and no partition property is set.
        /// </summary>
        private const int EmpiricalRecompileThreshold = 6000;

        /// <summary>
        /// The null check runs after the base constructor has already received the node. _logger is
        /// set to a no-op logger, so the logging calls below never need a null test.
        /// </summary>
        public InnovatorSQLServerDatabase(XmlElement dbConnectionNode) : base(dbConnectionNode)
        {
            if (dbConnectionNode == null)
            {
                throw new ArgumentNullException(nameof(dbConnectionNode));
            }

            // Later read by GetDBObjectOwnerPrefix for its new_object_owner attribute.
            databaseConnectNd = dbConnectionNode;
            _dbConnectionConfig = DbConnectionConfig.Create(dbConnectionNode);
            _logger = NullLogger.Instance;

            Initialize(_dbConnectionConfig);
        }

        /// <summary>
        /// Used by GetNextSequenceValue to open a separate connection with the same configuration,
        /// intent and logger as this instance.
        /// </summary>
        internal InnovatorSQLServerDatabase(DbConnectionConfig dbConnectionConfig, ApplicationIntent applicationIntent,
            Microsoft.Extensions.Logging.ILogger logger) : base(dbConnectionConfig.DbConnectionNode)
        {
            _dbConnectionConfig = dbConnectionConfig;
            _logger = logger;
            // A ReadOnly request is kept only when the configuration has ReadOnlyEnabled. In every
            // other case the connection is forced to ReadWrite, whatever the caller asked for.
            _applicationIntent = dbConnectionConfig.ReadOnlyEnabled
                ? applicationIntent
                : ApplicationIntent.ReadWrite;

            Initialize(dbConnectionConfig);
        }

        /// <summary>
        /// Sets databaseName and databaseConnectType, builds one connection string per role, checks
        /// the configured isolation level, and hands the three interactors to InitInteractors. The
        /// isolation level from configuration affects only the regular interactor.
        /// </summary>
        private void Initialize(DbConnectionConfig connection)
        {
            databaseName = connection.Database;
            databaseConnectType = connection.Type;

            // The regular and privileged connections differ in credentials and in their configured
            // connection string. The identity list connection reuses the regular credentials and
            // string and differs only by its application name.
            string regularConnectionString = PrepareConnectionString(databaseName,
                connection.Server,
                connection.RegularUserId,
                connection.RegularUserPassword,
                connection.ConnectTimeout,
                _applicationIntent,
                _applicationNameOfRegularConnection,
                connection.RegularConnectionString);
            string privilegedConnectionString = PrepareConnectionString(databaseName,
                connection.Server,
                connection.PrivilegedUserId,
                connection.PrivilegedUserPassword,
                connection.ConnectTimeout,
                _applicationIntent,
                _applicationNameOfPrivilegedConnection,
                connection.PrivilegedConnectionString);
            string identityListManagerConnectionString = PrepareConnectionString(databaseName,
                connection.Server,
                connection.RegularUserId,
                connection.RegularUserPassword,
                connection.ConnectTimeout,
                _applicationIntent,
                _applicationNameOfIdnetityListManagerConnection,
                connection.RegularConnectionString);

            // An empty setting means ReadCommitted. Otherwise the text is parsed
            // case-insensitively, so "snapshot" becomes Snapshot. Only ReadCommitted and Snapshot
            // are accepted. "Serializable" parses but is rejected by the switch, and "foo" fails
            // to parse; both throw the same InvalidIsolationLevelException.
            IsolationLevel isolation;
            string isolationLevelName = connection.IsolationLevel;
            if (!string.IsNullOrEmpty(isolationLevelName))
            {
                if (!Enum.TryParse(isolationLevelName, true, out isolation))
                {
                    throw new InvalidIsolationLevelException(My.Resources.Core.InvalidIsolationLevelExceptionMessage);
                }

                switch (isolation)
                {
                    case IsolationLevel.ReadCommitted:
                    case IsolationLevel.Snapshot:
                        break;
                    default:
                        throw new InvalidIsolationLevelException(My.Resources.Core.InvalidIsolationLevelExceptionMessage);
                }
            }
            else
            {
                isolation = IsolationLevel.ReadCommitted;
            }

            // The privileged interactor is always ReadCommitted, whatever the configuration says.
            // ImpersonateWindowsIdentity receives the configured user id of each connection.
            var privilegedInteractor = new InnovatorSQLServerDatabaseInteractor(privilegedConnectionString,
                IsolationLevel.ReadCommitted, connection.IsDebug, _logger)
            {
                ImpersonateWindowsIdentity = connection.PrivilegedUserId,
                ApplicationIntent = _applicationIntent
            };
            var regularInteractor = new InnovatorSQLServerDatabaseInteractor(regularConnectionString,
                isolation, connection.IsDebug, _logger)
            {
                ImpersonateWindowsIdentity = connection.RegularUserId,
                ApplicationIntent = _applicationIntent
            };
            // Also fixed at ReadCommitted, with the regular user id for impersonation.
            var identityListManagerInteractor = new InnovatorSQLServerDatabaseInteractor(
                identityListManagerConnectionString,
                IsolationLevel.ReadCommitted, connection.IsDebug, _logger)
            {
                ImpersonateWindowsIdentity = connection.RegularUserId,
                ApplicationIntent = _applicationIntent
            };

            // Passed in the order privileged, regular, identity list.
            InitInteractors(privilegedInteractor, regularInteractor, identityListManagerInteractor);
        }

        /// <summary>
        /// Builds the final connection string. When connectionStringAttribute is non-empty it is
        /// the starting point, and only settings it lacks are filled in: timeout, application
        /// intent, and TrustServerCertificate=true. Otherwise the string is built from server,
        /// database, user and password. In both cases the application name is then overwritten.
        /// </summary>
        private static string PrepareConnectionString(string database, string server, string user, string password,
            int connectTimeout, ApplicationIntent applicationIntent, string applicationNameOfConnection,
            string connectionStringAttribute)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            bool needDecrypt = true;

            // For example, "Server=s;Database=d;Integrated Security=true" gains a Connect Timeout,
            // an ApplicationIntent and TrustServerCertificate=True. Because it contains no
            // "Password", nothing is decrypted.
            if (!string.IsNullOrEmpty(connectionStringAttribute))
            {
                csb.ConnectionString = connectionStringAttribute;
                if (!DoesConnectionStringHasTheAttribute(connectionStringAttribute, "Connect Timeout"))
                {
                    csb.ConnectTimeout = connectTimeout;
                }

                if (!DoesConnectionStringHasTheAttribute(connectionStringAttribute, "ApplicationIntent") &&
                    !DoesConnectionStringHasTheAttribute(connectionStringAttribute, "Application Intent"))
                {
                    csb.ApplicationIntent = applicationIntent;
                }

                if (!DoesConnectionStringHasTheAttribute(connectionStringAttribute, "Trust Server Certificate") &&
                    !DoesConnectionStringHasTheAttribute(connectionStringAttribute, "TrustServerCertificate"))
                {
                    csb.TrustServerCertificate = true;
                }

                // Decryption runs only when the configured string names a Password. A string
                // without one, such as one using integrated security, is passed on as it is.
                if (!DoesConnectionStringHasTheAttribute(connectionStringAttribute, "Password"))
                {
                    needDecrypt = false;
                }
            }
            else
            {
                // When no full string is configured, every setting comes from the separate values.
                // The password is then always passed through ConfigDecryption.
                csb.DataSource = server;
                csb.InitialCatalog = database;
                csb.UserID = user;
                csb.Password = password;
                csb.ConnectTimeout = connectTimeout;
                csb.ApplicationIntent = applicationIntent;
                csb.TrustServerCertificate = true;
            }

            // The password is always read back from the builder, so decryption sees the value
            // after parsing or assignment, not the raw attribute text.
            if (needDecrypt)
            {
                csb.Password = Aras.Cryptography.ConfigDecryption.Decrypt(csb.Password);
            }

            // Always set last, so the role name replaces any Application Name in the configured
            // string.
            csb.ApplicationName = applicationNameOfConnection;
            return csb.ToString();
        }

        /// <summary>
        /// A plain ordinal, case-sensitive substring search over the whole connection string. The
        /// keyword is not parsed, so "connect timeout" written in lower case is not found.
        /// </summary>
        private static bool DoesConnectionStringHasTheAttribute(string connectionString, string attributeName)
        {
            return connectionString.IndexOf(attributeName, StringComparison.Ordinal) != -1;
        }

        /// <summary>
        /// Creates and prepares the command. If setting parameters or Prepare throws, the finally
        /// block disposes the half-built command. On success rv is set to null first, so ownership
        /// passes to the caller, who must dispose the result.
        /// </summary>
        internal override InnovatorDBCommand CreateCommand(string cmdText, CommandType commandType,
            InnovatorDBCommandParameterCollection cmdParams)
        {
            InnovatorSQLServerDbCommand rv = null;
            try
            {
                rv = new InnovatorSQLServerDbCommand(cmdText, commandType, this, _logger);
                rv.Parameters = cmdParams;
                rv.Prepare();
                var result = rv;
                rv = null;
                return result;
            }
            finally
            {
                rv?.Dispose();
            }
        }

        /// <summary>
        /// Sets an invariant locale so that sorting, comparison and formatting inside the DataSet
        /// do not depend on the server culture. This uses the same ownership pattern as
        /// CreateCommand.
        /// </summary>
        internal static DataSet CreateDataSet()
        {
            DataSet rv = null;
            try
            {
                rv = new DataSet();
                rv.Locale = CultureInfo.InvariantCulture;
                var result = rv;
                rv = null;
                return result;
            }
            finally
            {
                if (rv != null)
                {
                    rv.Dispose();
                }
            }
        }

        /// <summary>
        /// Drops the old function if it exists, then creates the new one as non-polymorphic. An
        /// empty permissionClause therefore falls back to DefaultPermissionClause.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public override void RenameSecuredFunction(string oldInstanceName, string newInstanceName,
            string permissionClause)
        {
            DropSecuredFunction(oldInstanceName);
            CreateSecuredFunction(newInstanceName, permissionClause, false);
        }

        /// <summary>
        /// Creates a placeholder secured function that returns one row. The row has one NULL column
        /// per Property relationship in item, plus a NULL id_$_permission column. Creation throws
        /// if the function already exists.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public override void CreateStubSecuredFunction(string instanceName, XmlElement item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (SecuredFunctionExists(instanceName))
            {
                throw new InnovatorDatabaseException($"Secured function {instanceName} already exists");
            }

            // For Property items named "name" and "state", the body becomes "SELECT NULL as"
            // quoted name, "NULL as" quoted state, and "NULL as id_$_permission". Column names are
            // quoted with QuoteName.
            string rValuesCommaSeparated = "SELECT ";
            var relationshipNds = item.SelectNodes("Relationships/Item[@type='Property']");
            foreach (XmlElement conditionNd in relationshipNds)
            {
                rValuesCommaSeparated += "NULL as " + QuoteName(BaseXml.GetNodeElement(conditionNd, "name")) + ", ";
            }

            rValuesCommaSeparated += "NULL as id_$_permission";
            string instanceNameQuoted = QuoteName(instanceName);
            string sql = string.Format(CultureInfo.InvariantCulture, SecuredFunctionTemplate, instanceNameQuoted,
                rValuesCommaSeparated);

            ExecuteSQL(sql);
        }

        /// <summary>
        /// Throws if the function already exists. An empty clause is replaced by a UNION ALL over
        /// the member types for polymorphic types, or by DefaultPermissionClause otherwise.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public override void CreateSecuredFunction(string instanceName, string permissionClause, bool isPolymorphic)
        {
            if (SecuredFunctionExists(instanceName))
            {
                throw new InnovatorDatabaseException($"Secured function {instanceName} already exists");
            }

            if (string.IsNullOrEmpty(permissionClause))
            {
                permissionClause = isPolymorphic
                    ? GetPolymorphicPermissionClause(instanceName)
                    : DefaultPermissionClause;
            }

            // The same quoted name is used as the function name and as the replacement for
            // {instance_data}. The created function therefore reads from the table of the same
            // name in the innovator schema.
            string safeDbObjectName = SqlQueryHelper.GetSafeDbObjectName(instanceName);
            string sql = string.Format(CultureInfo.InvariantCulture, SecuredFunctionTemplate, safeDbObjectName,
                permissionClause.Replace("{instance_data}", safeDbObjectName));

            ExecuteSQL(sql);
        }

        /// <summary>
        /// Builds the body of a polymorphic secured function. It finds the member item types of
        /// instanceName through MORPHAE, ordered by INSTANCE_DATA. For each member it writes a
        /// SELECT over that member's secured function. Each SELECT returns the polymorphic table's
        /// columns plus the member's item type id in ITEMTYPE, and the branches are joined with
        /// UNION ALL.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        private string GetPolymorphicPermissionClause(string instanceName)
        {
            string unionsClause = string.Empty;

            var cmdParams = new InnovatorDBCommandParameterCollection();
            cmdParams.Add("@instance_data", InnovatorDataType.string_, instanceName);

            var sql = "SELECT it.INSTANCE_DATA, m.RELATED_ID as ID, it.is_versionable\r\n" +
                      "FROM innovator.MORPHAE m\r\n" +
                      "	INNER JOIN innovator.ITEMTYPE it ON m.RELATED_ID = it.ID\r\n" +
                      "WHERE SOURCE_ID = (\r\n" +
                      "	SELECT id FROM innovator.ITEMTYPE WHERE instance_data=@instance_data\r\n" +
                      ")\r\n" +
                      "ORDER BY it.INSTANCE_DATA";

            var ds = ExecuteSelectCommand(sql, cmdParams);

            // With no member types, the result is a query that returns no rows, because of WHERE
            // 1=0, but still has a fixed list of columns.
            if (ds.Eof)
            {
                unionsClause = "SELECT allow_private_permission, auto_search, cache_query, class_structure, " +
                               "classification, close_icon, config_id, core, created_by_id, created_on, css, current_state, " +
                               "default_page_size, description, enforce_discovery, generation, help_item, hide_where_used, " +
                               "history_template, id, implementation_ddl, implementation_type, instance_data, is_current, " +
                               "is_dependent, is_relationship, is_released, is_versionable, keyed_name, large_icon, locked_by_id, " +
                               "major_rev, managed_by_id, manual_versioning, maxrecords, minor_rev, modified_by_id, modified_on, " +
                               "new_version, not_lockable, open_icon, owned_by_id, permission_id, revisions, show_parameters_tab, " +
                               "state, structure_view, team_id, unlock_on_logout, use_src_access, name, help_url, label, label_plural, " +
                               "NULL AS id_$_permission, NULL AS ITEMTYPE FROM innovator.[ITEMTYPE] WHERE 1=0"; //query with right result header only
            }
            else
            {
                string[] varsAncillaryToPathology =
                {
                    "effective_date",
                    "release_date",
                    "superseded_date"
                }; //list of 'Date' type properties that have a value for all versionable itemtypes but "null" for non-versionable itemtypes

                cmdParams.Clear();
                cmdParams.Add("@object_id", InnovatorDataType.string_,
                    SqlQueryHelper.GetSafeDbObjNameWithSchemaName("innovator", instanceName));

                // UNION ALL matches columns by position, so every branch must list the columns in
                // the same order. Sorting by name gives the same order for every member.
                sql = "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@object_id) ORDER BY name";
                /* ORDER BY clause is required because the value of the return result depends on the column order of the sql query result. */
                var dsProps = ExecuteSelectCommand(sql, cmdParams);
                // For members A (versionable) and B (not versionable) with columns effective_date
                // and id, the result is "SELECT secured.[A].effective_date AS effective_date,
                // secured.[A].id AS id, COALESCE (…) AS ITEMTYPE, … FROM secured.[A](…) UNION ALL
                // SELECT NULL AS effective_date, secured.[B].id AS id, …".
                while (!ds.Eof)
                {
                    var sitName = (string)ds["instance_data"];
                    if (!string.IsNullOrEmpty(unionsClause))
                    {
                        unionsClause += " UNION ALL ";
                    }

                    unionsClause += "SELECT ";

                    while (!dsProps.Eof)
                    {
                        string propName = ((string)dsProps["name"]).ToLowerInvariant();
                        // The polymorphic table's own itemtype column is skipped here, because the
                        // ITEMTYPE value is appended after the loop as the member's id literal.
                        if (!string.Equals(propName, "itemtype", StringComparison.Ordinal))
                        {
                            // The date columns listed above become NULL when the member's
                            // is_versionable is the string "0", so a non-versionable member does
                            // not read them from its function.
                            if (varsAncillaryToPathology.Contains(propName)
                                && string.Equals(((string)ds["is_versionable"]), "0", StringComparison.Ordinal))
                            {
                                unionsClause += "NULL AS " + propName + ", ";
                            }
                            else
                            {
                                unionsClause += "secured.[" + sitName + "]." + propName + " AS " + propName + ", ";
                            }
                        }

                        dsProps.MoveNext();
                    }

                    // Appends the ITEMTYPE literal holding the member id, the member's permission
                    // column, and the FROM clause. The FROM calls the member function with the six
                    // template parameters, passed through in order.
                    unionsClause = string.Format(CultureInfo.InvariantCulture,
                        "{0}COALESCE ('{1}', NULL) AS ITEMTYPE, secured.[{2}].id_$_permission AS id_$_permission FROM secured.[{2}]{3}",
                        unionsClause, (string)ds["id"], sitName,
                        "(@type, @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs)");

                    // Rewinds the column list so the next member's SELECT walks the same columns
                    // again.
                    dsProps.MoveFirst();
                    ds.MoveNext();
                }
            }

            return unionsClause;
        }

        /// <summary>
        /// Does nothing when the function does not exist. The name is schema-qualified with
        /// "secured" before it is dropped.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public override void DropSecuredFunction(string instanceName)
        {
            if (SecuredFunctionExists(instanceName))
            {
                ExecuteSQL("DROP FUNCTION " +
                           SqlQueryHelper.GetSafeDbObjNameWithSchemaName("secured", instanceName));
            }
        }

        /// <summary>
        /// Reads the default schema of the session user. A NULL result becomes an empty string.
        /// </summary>
        internal override string GetDefaultSchemaName()
        {
            var ds = ExecuteSelectCommand("SELECT pr.DEFAULT_SCHEMA_NAME \r\n" +
                                          "FROM   sys.database_principals AS pr \r\n" +
                                          "WHERE  pr.[NAME] = SESSION_USER ");
            return ds.GetValue<string>("DEFAULT_SCHEMA_NAME") ?? string.Empty;
        }

        /// <summary>
        /// Server properties are read with one query each and cached per instance.
        /// </summary>
        private string InstanceName
        {
            get
            {
                if (_instanceName == null)
                {
                    _instanceName = GetServerProperty("InstanceName");
                }

                return _instanceName;
            }
        }

        private string ComputerNamePhysicalNetBios
        {
            get
            {
                if (_computerNamePhysicalNetBios == null)
                {
                    _computerNamePhysicalNetBios = GetServerProperty("ComputerNamePhysicalNetBIOS");
                }

                return _computerNamePhysicalNetBios;
            }
        }

        public override string EngineEdition
        {
            get
            {
                if (_engineEdition == null)
                {
                    _engineEdition = GetServerProperty("EngineEdition");
                }

                return _engineEdition;
            }
        }

        /// <summary>
        /// Built from the machine name plus the instance name. For example, machine DB01 with
        /// instance SQL2 gives "DB01\SQL2", while a default instance gives just "DB01". ServerName
        /// is tried only when both results are empty.
        /// </summary>
        public override string DatabaseServerName
        {
            get
            {
                if (_databaseServerName == null)
                {
                    _databaseServerName = InstanceName;
                    if (string.IsNullOrEmpty(_databaseServerName))
                    {
                        _databaseServerName = ComputerNamePhysicalNetBios;
                    }
                    else
                    {
                        _databaseServerName = ComputerNamePhysicalNetBios + "\\" + _databaseServerName;
                    }

                    if (string.IsNullOrEmpty(_databaseServerName))
                    {
                        _databaseServerName = GetServerProperty("ServerName");
                    }
                }

                return _databaseServerName;
            }
        }

        /// <summary>
        /// The property name is sent as a parameter. It is also used, quoted, as the column alias,
        /// because an alias cannot be a parameter; the value is then read back by that same name.
        /// </summary>
        private string GetServerProperty(string propertyName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection();
            cmdParams.Add("@prop_name", InnovatorDataType.string_, propertyName);
            var ds = ExecuteSelectCommand($"SELECT Serverproperty(@prop_name) AS {QuoteName(propertyName)}", cmdParams);
            return ds[propertyName, string.Empty]?.ToString();
        }

        /// <summary>
        /// Binds a raw SqlCommand to the connection and transaction that the active interactor
        /// currently holds, so ActiveInteractor must be the SQL Server interactor. The timeout
        /// comes from CommandTimeout. Ownership passes to the caller as in CreateCommand.
        /// </summary>
        internal SqlCommand CreateSqlCommand(string cmdText, CommandType commandType)
        {
            SqlCommand rv = null;
            try
            {
                rv = new SqlCommand(cmdText, ((InnovatorSQLServerDatabaseInteractor)ActiveInteractor).CurrentConnection,
                    ((InnovatorSQLServerDatabaseInteractor)ActiveInteractor).CurrentTransaction);
                rv.CommandTimeout = CommandTimeout;
                rv.CommandType = commandType;
                var result = rv;
                rv = null;
                return result;
            }
            finally
            {
                rv?.Dispose();
            }
        }

        /// <summary>
        /// Returns one page of rows. fromRecord is the number of rows to skip, and itemCount is set
        /// to the number of rows in the returned table.
        /// </summary>
        [Obsolete("Obsolete since 11 SP10. Is not used in server core", false)]
        internal override InnovatorDataSet ExecutePageSelectByParams(string sql, int curPage, int pageSize,
            string orderBy, ref int itemCount, int maxRecords, InnovatorDBCommandParameterCollection dbParams)
        {
            string sqlWithLimitedSelectedRows = string.Empty;

            // Multiline makes $ match at the end of any line. ORDER BY is appended only when no
            // line ends with "order by" followed by characters other than ')'.
            if (!Regex.IsMatch(sql, @"order by ([^\)])+$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                sql = sql + " ORDER BY " + orderBy;
            }

            int fromRecord;
            try
            {
                // For example, curPage 3 and pageSize 50 give fromRecord 100. If the product
                // overflows Int32, fromRecord becomes int.MaxValue instead of throwing.
                fromRecord = checked((curPage - 1) * pageSize);
            }
            catch (OverflowException)
            {
                fromRecord = int.MaxValue;
            }

            // When the SQL starts with SET ROWCOUNT, no row limit is added. Otherwise maxRecords
            // is used if it is set, or curPage*pageSize if it is not: 150 in the example above. If
            // that product overflows, the limit is dropped and the plain SQL runs.
            if (!TopSpecifiedRegEx.IsMatch(sql))
            {
                //SET RECORDCOUNT didn't work correctly, so the SQL query results was limited with using expression "select top ...".
                if (maxRecords > -1)
                {
                    sqlWithLimitedSelectedRows = LimitSelectRows(sql, maxRecords, dbParams);
                }
                else
                {
                    try
                    {
                        sqlWithLimitedSelectedRows = LimitSelectRows(sql, checked(curPage * pageSize), dbParams);
                    }
                    catch (OverflowException)
                    {
                        sqlWithLimitedSelectedRows = string.Empty;
                    }
                }
            }

            if (string.IsNullOrEmpty(sqlWithLimitedSelectedRows))
            {
                sqlWithLimitedSelectedRows = sql;
            }

            // ExecuteReaderNative skips fromRecord rows and reads up to pageSize rows from the
            // limited query.
            var ds = ((InnovatorSQLServerDbCommand)CreateCommand(sqlWithLimitedSelectedRows, dbParams)).ExecuteReaderNative(
                fromRecord, pageSize);
            itemCount = ds.Tables[0].Rows.Count;

            return new InnovatorDataSet(ds);
        }

        /// <summary>
        /// Builds the final SELECT from the parts of a QueryDataInfo. With an offset or a fetch
        /// count, the query is wrapped in a CTE that numbers the rows; otherwise FromTables is used
        /// as it is. A MaxRecord limit is applied last in either case.
        /// </summary>
        internal override InnovatorDataSet ExecuteSelectCommand(QueryDataInfo query)
        {
            int offset = query.Offset;
            int fetch = query.Fetch;
            var partition = query.FetchPartitionProperty;
            bool needFetchPartition = !String.IsNullOrEmpty(partition);

            string sql;
            if (offset > -1 || fetch > -1)
            {
                // A fetch without an offset starts from row 0.
                if (offset < 0)
                {
                    offset = 0;
                }

                // AddUnique returns the parameter name actually added, which may differ from
                // "offset" or "fetch" when the collection already holds those names. Those
                // returned names are then used in the SQL.
                var offsetParamName = query.DbCommandParameters.AddUnique("offset", InnovatorDataType.integer_, offset);
                var fetchParamName = query.DbCommandParameters.AddUnique("fetch", InnovatorDataType.integer_, fetch);

                // The offset is cast to BIGINT before the fetch count is added. An offset near
                // int.MaxValue plus a fetch of 100 therefore does not overflow the addition.
                var lastRowExpression = string.Format(CultureInfo.InvariantCulture, "CAST({0} as BIGINT) + {1}",
                    offsetParamName, fetchParamName);
                // query.OrderBy must be a complete ORDER BY clause, because it is placed inside
                // OVER(...). [$sort_order] numbers rows across the whole result and fixes the
                // final order even when [$row_number] restarts in each partition.
                var sortOrderValue = string.Format(CultureInfo.InvariantCulture, "ROW_NUMBER() over ({0}) as [$sort_order]",
                    query.OrderBy);
                // With a partition property, the row number restarts at 1 in each partition. The
                // offset and fetch window then applies to each group separately.
                var rowNumberValue = string.Format(CultureInfo.InvariantCulture,
                    "ROW_NUMBER() over ({0} {1})",
                    needFetchPartition ? @"PARTITION BY " + partition : string.Empty, query.OrderBy);

                // Only partitioned fetches get an upper bound in the outer WHERE. For example,
                // offset 20 and fetch 10 keep rows 21 to 30 of every partition.
                var fromRecord = fetch > -1 && needFetchPartition
                    ? " AND [$row_number] <= " + lastRowExpression
                    : string.Empty;

                var selectColsSql = new List<string>(query.SelectList) { sortOrderValue, rowNumberValue + " as [$row_number]" };
                string topExpression = string.Empty;
                var orderBySql = string.Empty;
                // Without partitioning, TOP(offset+fetch) with a matching ORDER BY cuts the inner
                // query early. For offset 20 and fetch 10, 30 rows are read and the outer filter
                // "> 20" keeps rows 21 to 30.
                if (fetch > -1 && !needFetchPartition)
                {
                    topExpression = string.Format(CultureInfo.InvariantCulture, "TOP ({0})", lastRowExpression);
                    orderBySql = string.Format(CultureInfo.InvariantCulture, "ORDER BY {0}", rowNumberValue);
                }

                var innerSql = string.Format(CultureInfo.InvariantCulture,
                    @"SELECT {0} {1}
					FROM {2} 
					{3}", topExpression, string.Join(", \n", selectColsSql),
                    query.TableSource, string.Join("\n", query.JoinStatements));

                if (query.WhereConditions.Count > 0)
                {
                    innerSql += "\n" + $"WHERE {string.Join(" AND ", query.WhereConditions)}";
                }

                if (fetch > -1 && !needFetchPartition)
                {
                    innerSql += "\n" + $" {orderBySql}";
                }

                // The check uses query.Offset, the caller's value before the reset to 0. A query
                // with only a fetch count therefore never recompiles.
                bool willUseRecompileOption = query.Offset > EmpiricalRecompileThreshold && !needFetchPartition;
                sql = string.Format(CultureInfo.InvariantCulture,
                    "; WITH org_query AS (\r\n\t\t\t\t\t\t{0}\r\n\t\t\t\t\t)\r\n\t\t\t\t\t" +
                    "SELECT * \r\n\t\t\t\t\t" +
                    "FROM org_query\r\n\t\t\t\t\t" +
                    "WHERE [$row_number] > {1}" + fromRecord +
                    "\r\n\t\t\t\t\tORDER BY [$sort_order]\r\n\t\t\t\t\t" +
                    "{2}\r\n\t\t\t\t\t",
                    innerSql, offsetParamName, willUseRecompileOption ? "\nOPTION(RECOMPILE)" : string.Empty);
            }
            else
            {
                // With no offset and no fetch, the whole unpaged statement is used without row
                // numbering.
                sql = query.FromTables.ToString();
            }

            // LimitSelectRows is given the command parameters, so a limit it adds can use them;
            // this applies to both the paged and the unpaged SQL.
            if (query.MaxRecord > -1)
            {
                sql = LimitSelectRows(sql, query.MaxRecord, query.DbCommandParameters);
            }

            return ((InnovatorSQLServerDbCommand)CreateCommand(sql, query.DbCommandParameters))
                .ExecuteReader();
        }

        /// <summary>
        /// Runs a stored procedure and wraps any failure in an InnovatorDatabaseException whose
        /// message names the procedure. The args table is passed on as input only.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Is not used in server core", false)]
        public override InnovatorDataSet CallSelect(string procName, ref Hashtable args)
        {
            try
            {
                return new InnovatorDataSet(CallSelectNative(procName, args));
            }
            catch (Exception ex)
            {
                throw new InnovatorDatabaseException(ex.Message + " in stored procedure: " + procName, ex);
            }
        }

        /// <summary>
        /// Each Hashtable entry becomes an input SqlParameter named after its key, and every key
        /// must be a string for the cast to succeed. All result sets are filled into one
        /// invariant-culture DataSet.
        /// </summary>
        protected DataSet CallSelectNative(string procName, Hashtable parametersHash)
        {
            if (procName == null)
            {
                throw new ArgumentNullException(nameof(procName));
            }

            if (parametersHash == null)
            {
                throw new ArgumentNullException(nameof(parametersHash));
            }

            using (var cmd = CreateSqlCommand(procName, CommandType.StoredProcedure))
            {
                foreach (var key in parametersHash.Keys)
                {
                    var parameter = new SqlParameter((string)key, parametersHash[key]);
                    cmd.Parameters.Add(parameter);
                }

                using (var adapter = new SqlDataAdapter(cmd))
                {
                    var ds = CreateDataSet();
                    try
                    {
                        adapter.Fill(ds);
                        var result = ds;
                        ds = null;
                        return result;
                    }
                    finally
                    {
                        ds?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Same wrapping as CallSelect, but returns only the first column of the first row.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Is not used in server core", false)]
        public override object CallSelectScalar(string procName, ref Hashtable args)
        {
            try
            {
                return CallSelectScalarNative(procName, args);
            }
            catch (Exception ex)
            {
                throw new InnovatorDatabaseException(ex.Message + " in stored procedure: " + procName, ex);
            }
        }

        /// <summary>
        /// Builds parameters the same way as CallSelectNative, then runs ExecuteScalar on the
        /// active connection and transaction.
        /// </summary>
        protected object CallSelectScalarNative(string procName, Hashtable parametersHash)
        {
            if (procName == null)
            {
                throw new ArgumentNullException(nameof(procName));
            }

            if (parametersHash == null)
            {
                throw new ArgumentNullException(nameof(parametersHash));
            }

            using (var cmd = CreateSqlCommand(procName, CommandType.StoredProcedure))
            {
                foreach (var key in parametersHash.Keys)
                {
                    var parameter = new SqlParameter((string)key, parametersHash[key]);
                    cmd.Parameters.Add(parameter);
                }

                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Fills a new DataSet from plain SQL text. The DataSet is disposed only when Fill throws,
        /// and on success the caller owns it.
        /// </summary>
        protected DataSet ExecuteSelectNative(string selectQuery)
        {
            using (var cmd = CreateSqlCommand(selectQuery, CommandType.Text))
            {
                using (var adapter = new SqlDataAdapter(cmd))
                {
                    var ds = CreateDataSet();
                    try
                    {
                        adapter.Fill(ds);
                        var result = ds;
                        ds = null;
                        return result;
                    }
                    catch (SqlException ex)
                    {
                        // Logs at most the first 256 characters of the query, passed through
                        // SanitizeString. A known SQL error is rethrown as its mapped exception;
                        // any other is rethrown unchanged.
                        DBClasses.LoggerExtensions.LoggerExtension.DbRequestFailed(_logger, ex.Message, Environment.StackTrace, selectQuery.Substring(0, Math.Min(selectQuery.Length, 256)).SanitizeString());
                        if (KnownSqlExceptionsFactory.TryGetInstance(ex, out var dbException))
                            throw dbException;
                        throw;
                    }
                    finally
                    {
                        ds?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Fills only part of the result: the adapter skips startRecord rows, keeps up to
        /// maxRecords rows, and names the table sourceTable. A null name becomes "Table".
        /// </summary>
        protected DataSet ExecuteSelectNative(string selectQuery, int startRecord, int maxRecords, string sourceTable)
        {
            if (sourceTable == null)
            {
                sourceTable = "Table";
            }

            using (var cmd = CreateSqlCommand(selectQuery, CommandType.Text))
            {
                using (var adapter = new SqlDataAdapter(cmd))
                {
                    var ds = CreateDataSet();
                    try
                    {
                        adapter.Fill(ds, startRecord, maxRecords, sourceTable);
                        var result = ds;
                        ds = null;
                        return result;
                    }
                    finally
                    {
                        ds?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Calls the DenySelectOnTableColumn stored procedure with the access token, table name and
        /// column name as parameters. The command is disposed after it runs.
        /// </summary>
        internal override void AddSecuredStringColumnProtection(string tableName, string columnName, string accessToken)
        {
            var sqlParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@accessToken", InnovatorDataType.string_, accessToken
                },
                {
                    "@tableName", InnovatorDataType.string_, tableName
                },
                {
                    "@columnName", InnovatorDataType.string_, columnName
                }
            };

            string sqlCmd = QuoteName("DenySelectOnTableColumn");

            using (var cmd = CreateCommand(sqlCmd, CommandType.StoredProcedure, sqlParams))
            {
                ExecuteSQL(cmd);
            }
        }

        /// <summary>
        /// Counterpart of AddSecuredStringColumnProtection, calling RevokeSelectOnTableColumn with
        /// the same three parameters.
        /// </summary>
        internal override void RemoveSecuredStringColumnProtection(string tableName, string columnName,
            string accessToken)
        {
            var sqlParams = new InnovatorDBCommandParameterCollection
                {
                    {
                        "@accessToken", InnovatorDataType.string_, accessToken
                    },
                    {
                        "@tableName", InnovatorDataType.string_, tableName
                    },
                    {
                        "@columnName", InnovatorDataType.string_, columnName
                    }
                };

            string sqlCmd = QuoteName("RevokeSelectOnTableColumn");

            using (var cmd = CreateCommand(sqlCmd, CommandType.StoredProcedure, sqlParams))
            {
                ExecuteSQL(cmd);
            }
        }

        /// <summary>
        /// Returns the count that ExecuteUpdater reports. A SqlException becomes its mapped known
        /// exception or an InnovatorDatabaseException that includes the command text. cmd must be
        /// an InnovatorSQLServerDbCommand, because the catch block casts it to read the text.
        /// </summary>
        internal override int ExecuteSQL(InnovatorDBCommand cmd)
        {
            try
            {
                return cmd.ExecuteUpdater();
            }
            catch (SqlException ex)
            {
                var mCmd = (InnovatorSQLServerDbCommand)cmd;
                if (KnownSqlExceptionsFactory.TryGetInstance(ex, out var dbException))
                    throw dbException;
                throw new InnovatorDatabaseException(ex.Message + " in SQL: " + mCmd.SqlCommand.CommandText, ex);
            }
        }

        /// <summary>
        /// Returns true when ExecuteSQL reports a non-zero count.
        /// </summary>
        public override bool ExecuteDDL(string sql, ref string rollbackSql)
        {
            return ExecuteSQL(sql) != 0;
        }

        public override string QuoteName(string name)
        {
            return SqlQueryHelper.GetSafeDbObjectName(name);
        }

        public override string QuoteValue(string value)
        {
            return SqlQueryHelper.EscapeString(value);
        }

        public override string GetTableName(ItemTypeInfo itemType)
        {
            if (itemType == null)
                throw new ArgumentNullException(nameof(itemType));

            return SqlQueryHelper.GetSafeDbObjectName(itemType.InstanceData);
        }

        internal override string GetTableName(RelationshipTypeInfo relationshipType)
        {
            return SqlQueryHelper.GetSafeDbObjectName(relationshipType.InstanceData);
        }

        public override string sqlNull()
        {
            return "ISNULL";
        }

        public override string sqlNow()
        {
            return "GETUTCDATE()";
        }

        /// <summary>
        /// NEWID returns a 36-character GUID string. Removing its four hyphens leaves 32 hex
        /// characters, which fits the CHAR(32) id columns created elsewhere in this class.
        /// </summary>
        public override string sqlNewId()
        {
            return "replace(newid(),'-','')";
        }

        public override string sqlSubstring()
        {
            return "SUBSTRING";
        }

        public override string sqlLength()
        {
            return "LEN";
        }

        public override string sqlStringPlus()
        {
            return "+";
        }

        /// <summary>
        /// ubigint values become a hex literal from UBigIntConverter. Any other value becomes an
        /// escaped Unicode literal cast to the column's SQL type; for example, "abc" as string_ of
        /// length 64 gives CAST(N'abc' AS NVARCHAR(64)).
        /// </summary>
        internal override string sqlCast(string data, InnovatorDataType innovatorType, int? storedLength, int? prec,
            int? scale)
        {
            if (innovatorType == InnovatorDataType.ubigint_)
            {
                return UBigIntConverter.ToHexString(data);
            }
            else
            {
                return "CAST(N'" + SqlQueryHelper.EscapeString(data) + "' AS " +
                       GetSQLType(innovatorType, storedLength, prec, scale) + ")";
            }
        }

        /// <summary>
        /// Maps a data type to column type text. A missing precision, or one below 1, becomes 38,
        /// and a missing scale becomes 0; a decimal with no precision and scale 2 gives
        /// DECIMAL(38,2). Types not listed fall back to NVARCHAR(128).
        /// </summary>
        internal override string GetSQLType(InnovatorDataType dataType, int? storedLength, int? prec, int? scale)
        {
            if (!prec.HasValue || prec < 1)
            {
                prec = 38;
            }

            scale ??= 0;

            switch (dataType)
            {
                case InnovatorDataType.integer_:
                    return "INTEGER";
                case InnovatorDataType.float_:
                    return "FLOAT";
                case InnovatorDataType.decimal_:
                    return $"DECIMAL({Conversions.ToUInteger(prec)},{Conversions.ToUInteger(scale)})";
                case InnovatorDataType.string_:
                    // Without a stored length, strings default to 128 characters.
                    return storedLength == null
                        ? "NVARCHAR(128)"
                        : $"NVARCHAR({Conversions.ToUInteger(storedLength)})";
                case InnovatorDataType.date_:
                    return "DATETIME";
                case InnovatorDataType.boolean_:
                    return "CHAR(1)";
                case InnovatorDataType.ml_string_:
                case InnovatorDataType.ansi_string_:
                    return "NVARCHAR(" + Conversions.ToUInteger(storedLength) + ")";
                case InnovatorDataType.text_:
                case InnovatorDataType.formatted_text_:
                    return "NVARCHAR(MAX)";
                case InnovatorDataType.item_:
                case InnovatorDataType.md5_:
                    // item and md5 values default to CHAR(32), matching the 32-character ids
                    // produced by sqlNewId.
                    return storedLength == null
                        ? "CHAR(32)"
                        : $"CHAR({Convert.ToString(storedLength, CultureInfo.InvariantCulture)})";
                case InnovatorDataType.color_:
                    return "CHAR(7)";
                case InnovatorDataType.foreign_:
                    return "NVARCHAR(128)";
                case InnovatorDataType.ubigint_:
                    return "BINARY(8)";
                case InnovatorDataType.global_version_:
                    return "ROWVERSION";
                default:
                    return "NVARCHAR(128)";
            }
        }

        /// <summary>
        /// SQL Server allows SELECT without FROM, so the text returned here adds nothing to the
        /// statement.
        /// </summary>
        public override string sqlSelectFromNothing()
        {
            return " ";
        }

        /// <summary>
        /// Formats the date's components as they are, with no time zone conversion, into ISO 8601
        /// text with milliseconds. That text is read with CONVERT style 126. When a parameter
        /// collection is given, both the text and the style are passed as parameters; otherwise
        /// they are inlined as literals.
        /// </summary>
        public override string ConvertDotNetDateToSqlDate(DateTime dt, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            string unformatedData = string.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}.{6:D3}",
                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
            string data, style;
            if (dbCmdParams != null)
            {
                data = dbCmdParams.AddUnique("date", InnovatorDataType.string_, unformatedData);
                style = dbCmdParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int126);
            }
            else
            {
                data = "'" + unformatedData + "'";
                style = "126";
            }

            return "CONVERT(DATETIME, " + data + ", " + style + ")";
        }

        /// <summary>
        /// A collation is valid when fn_helpcollations lists exactly this name. Each call runs one
        /// query.
        /// </summary>
        internal override bool IsValidDbCollation(string collation)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection();
            cmdParams.Add("@name", InnovatorDataType.string_, collation);

            var ds = ExecuteSelectCommand("SELECT [NAME] FROM fn_helpcollations() WHERE [NAME]=@name", cmdParams);
            return !ds.Eof;
        }

        public override void CreateTable(string tableName)
        {
            CreateTable(tableName, false);
        }

        /// <summary>
        /// Does nothing if the table already exists in the default schema. A heap table gets only a
        /// NOT NULL id column. Any other table gets a named primary key on id, which uses up one
        /// value from the constraint-number sequence.
        /// </summary>
        public override void CreateTable(string tableName, bool isHeap)
        {
            if (TableExists(tableName))
            {
                return;
            }

            string sql = "CREATE TABLE " + GetDBObjectOwnerPrefix() + SqlQueryHelper.GetSafeDbObjectName(tableName) +
                         "(id CHAR(32)" + (isHeap ? " NOT NULL)" : ", CONSTRAINT " + GetNewPKName() + " PRIMARY KEY (id))");
            ExecuteSQL(sql);
        }

        /// <summary>
        /// Renames with sp_rename, passing both names quoted. Does nothing when the old table is
        /// missing.
        /// </summary>
        public override void RenameTable(string oldTableName, string newTableName)
        {
            if (!TableExists(oldTableName))
            {
                return;
            }

            string sql = "EXECUTE sp_rename " + QuoteName(oldTableName) + ", " + QuoteName(newTableName);
            ExecuteSQL(sql);
        }

        public override void DropTable(string tableName)
        {
            if (!TableExists(tableName))
            {
                return;
            }

            string sql = "DROP TABLE " + GetTableName(tableName);
            ExecuteSQL(sql);
        }

        /// <summary>
        /// sp_refreshsqlmodule takes the module name as a string literal, so the quoted schema, a
        /// dot and the quoted module are placed inside single quotes. An empty scheme leaves only
        /// the module.
        /// </summary>
        public override void RebuildSqlModule(string moduleName, string scheme)
        {
            ExecuteSQL(
                $"EXEC sp_refreshsqlmodule '{(!string.IsNullOrEmpty(scheme) ? QuoteName(scheme) + "." : string.Empty)}{QuoteName(moduleName)}'");
        }

        public override void DropView(string viewName)
        {
            if (!ViewExists(viewName))
            {
                return;
            }

            string sql = "DROP VIEW " + GetTableName(viewName);
            ExecuteSQL(sql);
        }

        /// <summary>
        /// Uses the session's default schema and passes no access token, so the column is added
        /// with a direct ALTER TABLE.
        /// </summary>
        internal override void AddColumn(string tableName, InnovatorDBColumn column)
        {
            string schemaName = GetDefaultSchemaName();
            AddTableColumn(schemaName, tableName, column, null);
        }

        /// <summary>
        /// sp_rename receives the old table.column name and the word COLUMN as parameters. The new
        /// name is quoted into the statement text. Does nothing when the old column does not exist.
        /// </summary>
        public override void RenameColumn(string tableName, string oldColumnName, string newColumnName)
        {
            if (!TableColumnExists(tableName, oldColumnName))
            {
                return;
            }

            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@old_column_name", InnovatorDataType.string_,
                    SqlQueryHelper.GetSafeDbObjectName(tableName) + "." +
                    SqlQueryHelper.GetSafeDbObjectName(oldColumnName)
                },
                {
                    "@str_COLUMN", InnovatorDataType.string_, "COLUMN"
                }
            };

            string sql = "EXECUTE sp_rename @old_column_name, " + QuoteName(newColumnName) + ", @str_COLUMN";

            ExecuteSQL(sql, cmdParams);
        }

        /// <summary>
        /// Builds the full Add definition, including any DEFAULT, and delegates to the private
        /// overload.
        /// </summary>
        internal override void AddTableColumn(string schemaName, string tableName, InnovatorDBColumn column,
            string accessToken = null)
        {
            string columnDefinition = GetColumnDefinition(column, ActionOnDbTableColumn.Add);
            string columnName = column.Name;
            AddTableColumn(schemaName, tableName, columnName, columnDefinition, accessToken);
        }

        /// <summary>
        /// Does nothing when the table is missing. Without an access token it runs ALTER TABLE
        /// directly; with one, it hands the same definition text to the AddTableColumn stored
        /// procedure.
        /// </summary>
        private void AddTableColumn(string schemaName, string tableName, string columnName, string columnDefinition,
            string accessToken = null)
        {
            if (!TableExists(schemaName, tableName))
            {
                return;
            }

            string sql;
            if (string.IsNullOrEmpty(accessToken))
            {
                sql =
                    $"ALTER TABLE {SqlQueryHelper.GetSafeDbObjNameWithSchemaName(schemaName, tableName)} ADD {SqlQueryHelper.GetSafeDbObjectName(columnName)} {columnDefinition}";
                ExecuteSQL(sql);
            }
            else
            {
                var sqlParams = new InnovatorDBCommandParameterCollection
                {
                    {
                        "@accessToken", InnovatorDataType.string_, accessToken
                    },
                    {
                        "@schemaName", InnovatorDataType.string_, schemaName
                    },
                    {
                        "@tableName", InnovatorDataType.string_, tableName
                    },
                    {
                        "@columnName", InnovatorDataType.string_, columnName
                    },
                    {
                        "@columnDefinition", InnovatorDataType.string_, columnDefinition
                    }
                };

                using (var cmd = CreateCommand(QuoteName("AddTableColumn"),
                           CommandType.StoredProcedure, sqlParams))
                {
                    cmd.ExecuteUpdater();
                }
            }
        }

        /// <summary>
        /// Acts only when both the table and the column exist. Like AddTableColumn, it uses plain
        /// DDL without a token and the DropTableColumn stored procedure with one.
        /// </summary>
        internal override void DropTableColumn(string schemaName, string tableName, string columnName,
            string accessToken = null)
        {
            if (!(TableExists(schemaName, tableName) && TableColumnExists(schemaName, tableName, columnName)))
            {
                return;
            }

            string sql;
            if (string.IsNullOrEmpty(accessToken))
            {
                sql = "ALTER TABLE " + QuoteName(schemaName) + "." + QuoteName(tableName) + " DROP COLUMN " +
                      QuoteName(columnName);
                ExecuteSQL(sql);
            }
            else
            {
                var sqlParams = new InnovatorDBCommandParameterCollection
                {
                    {
                        "@accessToken", InnovatorDataType.string_, accessToken
                    },
                    {
                        "@schemaName", InnovatorDataType.string_, schemaName
                    },
                    {
                        "@tableName", InnovatorDataType.string_, tableName
                    },
                    {
                        "@columnName", InnovatorDataType.string_, columnName
                    }
                };

                using (var cmd = CreateCommand(QuoteName("DropTableColumn"),
                           CommandType.StoredProcedure, sqlParams))
                {
                    cmd.ExecuteUpdater();
                }
            }
        }

        /// <summary>
        /// Always goes through the AlterTableColumn stored procedure, whether or not a token is
        /// given. The definition is built with the Alter action, which leaves out any DEFAULT
        /// clause.
        /// </summary>
        internal override void AlterTableColumn(string schemaName, string tableName, InnovatorDBColumn column,
            string accessToken)
        {
            if (!TableExists(schemaName, tableName) || !TableColumnExists(schemaName, tableName, column.Name))
            {
                return;
            }

            var sqlParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@accessToken", InnovatorDataType.string_, accessToken
                },
                {
                    "@schemaName", InnovatorDataType.string_, schemaName
                },
                {
                    "@tableName", InnovatorDataType.string_, tableName
                },
                {
                    "@columnName", InnovatorDataType.string_, column.Name
                },
                {
                    "@columnDefinition", InnovatorDataType.string_,
                    GetColumnDefinition(column, ActionOnDbTableColumn.Alter)
                }
            };

            using (var cmd = CreateCommand(QuoteName("AlterTableColumn"),
                       CommandType.StoredProcedure, sqlParams))
            {
                ExecuteSQL(cmd);
            }
        }

        /// <summary>
        /// Uses the session's default schema and no access token.
        /// </summary>
        public override void DropColumn(string tableName, string columnName)
        {
            string schemaName = GetDefaultSchemaName();
            DropTableColumn(schemaName, tableName, columnName);
        }

        /// <summary>
        /// Builds a definition in this order: type, then COLLATE if the collation exists, then
        /// DEFAULT for Add only, then SPARSE, then NULL or NOT NULL. For example, an Add of a
        /// non-nullable string_ of length 32 with default "x" gives NVARCHAR(32) DEFAULT CAST(N'x'
        /// AS NVARCHAR(32)) WITH VALUES NOT NULL.
        /// </summary>
        internal override string GetColumnDefinition(InnovatorDBColumn column, ActionOnDbTableColumn action)
        {
            string sql = GetSQLType(column.DataType, column.StoredLength, column.Precision, column.Scale);
            if (!string.IsNullOrEmpty(column.Collation) && IsValidDbCollation(column.Collation))
            {
                sql += " COLLATE " + column.Collation;
            }

            if (action == ActionOnDbTableColumn.Add)
            {
                // A null DefaultValue adds no DEFAULT at all. An empty string gives DEFAULT ''.
                // Any other value is cast through sqlCast with the column's length but no
                // precision or scale.
                if (column.DefaultValue != null)
                {
                    if (string.IsNullOrEmpty(column.DefaultValue))
                    {
                        sql += " DEFAULT ''";
                    }
                    else
                    {
                        sql += " DEFAULT " +
                               sqlCast(column.DefaultValue, column.DataType, column.StoredLength, null, null);
                    }

                    // WITH VALUES is added only when there is a default and the column is NOT
                    // NULL.
                    if (!column.Nullable)
                    {
                        sql += " WITH VALUES ";
                    }
                }
            }

            if (column.Sparse)
            {
                sql += " SPARSE";
            }

            if (column.Nullable)
            {
                sql += " NULL";
            }
            else
            {
                sql += " NOT NULL";
            }

            return sql;
        }

        /// <summary>
        /// defaultConstr is inserted into the statement as raw SQL, so it must already be a valid
        /// expression. Does nothing when the column is missing.
        /// </summary>
        public override void AddColumnConstraints(string tableName, string columnName, string defaultConstr)
        {
            if (!TableColumnExists(tableName, columnName))
            {
                return;
            }

            string sql = "ALTER TABLE " + SqlQueryHelper.GetSafeDbObjectName(tableName) + "ADD DEFAULT " + defaultConstr +
                         " FOR " + SqlQueryHelper.GetSafeDbObjectName(columnName);
            ExecuteSQL(sql);
        }

        /// <summary>
        /// Finds the column's default constraint through _GetExistentFKName with type D and drops
        /// it if there is one.
        /// </summary>
        public override void DropColumnConstraints(string tableName, string columnName)
        {
            if (!TableColumnExists(tableName, columnName))
            {
                return;
            }

            string name = GetExistentDefConstrName(tableName, columnName);
            if (!string.IsNullOrEmpty(name))
            {
                string sql = "ALTER TABLE " + QuoteName(tableName) + " DROP CONSTRAINT " + QuoteName(name);
                ExecuteSQL(sql);
            }
        }

        /// <summary>
        /// Looks up, in the old sysobjects, sysindexes, sysindexkeys and syscolumns catalog tables,
        /// an index that includes the column and has both status bits tested here clear. Returns
        /// the first name found, or an empty string.
        /// </summary>
        public override string GetExistentIndexName(string tableName, string columnName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@name", InnovatorDataType.string_, columnName
                },
                {
                    "@tableName", InnovatorDataType.string_, tableName
                },
                {
                    "@type", InnovatorDataType.string_, "U"
                },
                {
                    "@status1", InnovatorDataType.integer_, 64
                },
                {
                    "@status2", InnovatorDataType.integer_, 2
                },
                {
                    "@int_0", InnovatorDataType.integer_, 0
                }
            };

            var ds = ExecuteSelectCommand(
                "DECLARE @tableID int; SELECT @tableID=[ID] FROM [sysobjects] WHERE [NAME]=@tableName and [TYPE]=@type; SELECT [NAME] AS [indexName] FROM [sysindexes] WHERE [ID]=@tableID AND [INDID] IN (SELECT [INDID] FROM [sysindexkeys]           WHERE            [ID]=@tableID AND            [COLID]=(SELECT [COLID] FROM [syscolumns] WHERE [ID]=@tableID AND [NAME]=@name)          ) AND ([STATUS] & @status1)=@int_0 and ([STATUS] & @status2)=@int_0"
                , cmdParams);

            string rv = string.Empty;
            if (!ds.Eof)
            {
                if (!ds.IsNull("indexName"))
                {
                    rv = ds.GetValue<string>("indexName");
                }
            }

            return rv;
        }

        /// <summary>
        /// The name is "ind" plus the next constraint number. An empty sequence result is returned
        /// without the prefix. A name longer than 30 characters throws.
        /// </summary>
        public override string GetNewIndexName()
        {
            string name = GetNextSequenceValue("name", "DB Constraint Number");

            if (!string.IsNullOrEmpty(name))
            {
                name = "ind" + name;
                if (name.Length > 30) // Max length for index name
                {
                    throw new InnovatorDatabaseException("GetNewIndexName: index name is too long (" + name + ").");
                }
            }

            return name;
        }

        /// <summary>
        /// Creates a one-column index under a newly generated name. Does nothing when the column
        /// does not exist.
        /// </summary>
        public override void AddIndex(string tableName, string columnName)
        {
            if (!TableColumnExists(tableName, columnName))
            {
                return;
            }

            string indexName = GetNewIndexName();
            string sql = "CREATE INDEX " + QuoteName(indexName) + " ON " + QuoteName(tableName) + " (" +
                         QuoteName(columnName) + ")";
            ExecuteSQL(sql);
        }

        /// <summary>
        /// Checks the index description, then creates an index with an optional UNIQUE and an
        /// optional INCLUDE list. For example, columns a and b with include c give CREATE INDEX
        /// name ON table (a,b) INCLUDE (c), with every name quoted.
        /// </summary>
        internal override void AddIndex(DBIndexInfo index)
        {
            if (string.IsNullOrEmpty(index.TableName))
            {
                throw new ArgumentException(FormattableString.Invariant($"{nameof(index.TableName)} can not be empty"));
            }

            if (index.IndexColumnNames == null || !index.IndexColumnNames.Any() || index.IndexColumnNames.Any(string.IsNullOrEmpty))
            {
                throw new ArgumentException(FormattableString.Invariant($"{nameof(index.IndexColumnNames)} can not be null or empty or contain empty values"));
            }

            bool useIndexIncludeOption = false;
            // A null IncludedColumnNames means no INCLUDE clause. A non-null list must be
            // non-empty and contain no empty names.
            if (index.IncludedColumnNames != null)
            {
                if (!index.IncludedColumnNames.Any() || index.IncludedColumnNames.Any(string.IsNullOrEmpty))
                {
                    throw new ArgumentException(FormattableString.Invariant($"{nameof(index.IncludedColumnNames)} can not be empty or contain empty values"));
                }

                useIndexIncludeOption = true;
            }

            // A generated name is written back into index, so the caller can read the name
            // actually used.
            if (string.IsNullOrEmpty(index.IndexName))
            {
                index.IndexName = GetNewIndexName();
            }

            var sqlCols = string.Join(",", index.IndexColumnNames.Select(e => QuoteName(e)));
            var sql = $"CREATE{(index.IsUnique ? " UNIQUE" : string.Empty)} INDEX {QuoteName(index.IndexName)} ON {QuoteName(index.TableName)} ({sqlCols})";
            if (useIndexIncludeOption)
            {
                var sqlColsInclude = string.Join(",", index.IncludedColumnNames.Select(e => QuoteName(e)));
                sql += $" INCLUDE ({sqlColsInclude})";
            }
            
            ExecuteSQL(sql);
        }

        /// <summary>
        /// Drops the index found by GetExistentIndexName, using the table.index form of DROP INDEX.
        /// Does nothing when none is found.
        /// </summary>
        public override void RemoveIndex(string tableName, string columnName)
        {
            string name = GetExistentIndexName(tableName, columnName);
            if (!string.IsNullOrEmpty(name))
            {
                string sql = "DROP INDEX " + QuoteName(tableName) + "." + QuoteName(name);
                ExecuteSQL(sql);
            }
        }
        /// <summary>
        /// Requires both names and drops the index by its explicit name, without checking that it
        /// exists first.
        /// </summary>
        internal override void RemoveIndex(DBIndexInfo index)
        {
            if (string.IsNullOrEmpty(index.TableName))
            {
                throw new ArgumentException(FormattableString.Invariant($"{nameof(index.TableName)} can not be empty"));
            }

            if (string.IsNullOrEmpty(index.IndexName))
            {
                throw new ArgumentException(FormattableString.Invariant($"{nameof(index.IndexName)} can not be empty"));
            }

            string sql = "DROP INDEX " + QuoteName(index.TableName) + "." + QuoteName(index.IndexName);
            ExecuteSQL(sql);
        }

        internal override void InsertOneRowParametrized(string tableName, InnovatorDBCommandParameterCollection cmdParamCollection)
        {
            InsertOneRowParametrized(tableName, cmdParamCollection, null);
        }

        internal override void InsertOneRowParametrized(string tableName, InnovatorDBCommandParameterCollection cmdParamCollection, IExceptionNormalizer normalizer)
        {
            var columns = new string[cmdParamCollection.Count];
            var columnValuesParams = new string[cmdParamCollection.Count];
            var insertCmdParams = new InnovatorDBCommandParameterCollection();
            for (var i = 0; i < cmdParamCollection.Count; i++)
            {
                var innovatorParam = cmdParamCollection[i];
                var paramName = $"@p{i}";

                columns[i] = SqlQueryHelper.GetSafeDbObjectName(innovatorParam.Name.Substring(1));
                columnValuesParams[i] = paramName;

                insertCmdParams.Add(new InnovatorDBCommandParameter(paramName, innovatorParam.DataType, innovatorParam.Value));
            }

            var insertStatement = new StringBuilder();
            insertStatement.AppendFormat(CultureInfo.InvariantCulture, "INSERT INTO {0} ( {1} ) VALUES ( {2} )", SqlQueryHelper.GetSafeDbObjectName(tableName), string.Join(",", columns), string.Join(",", columnValuesParams));

            ExecuteSQL(insertStatement.ToString(), insertCmdParams, normalizer);
        }

        /// <summary>
        /// Increments the Sequence row that matches criteriaColumn and returns the new value,
        /// padded and framed. When no row matches it returns an empty string. The work runs on a
        /// separate instance with its own connection and serializable transaction, which is
        /// committed before the method returns.
        /// </summary>
        public override string GetNextSequenceValue(string criteriaColumn, string criteriaValue)
        {
            string rv = string.Empty;
            // Because it is a separate instance, this counter update is not part of the caller's
            // transaction and stays committed even if the caller rolls back.
            using (var serialTransAccessor = new InnovatorSQLServerDatabase(_dbConnectionConfig, _applicationIntent, _logger))
            {
                serialTransAccessor.OpenConnection();
                try
                {
                    bool committed = false;
                    serialTransAccessor.BeginTransaction(IsolationLevel.Serializable);
                    try
                    {
                        var cmdParams = new InnovatorDBCommandParameterCollection();
                        // Matching on id sends the value as an md5_ parameter; any other column
                        // sends it as a string.
                        if (string.Equals("id", criteriaColumn, StringComparison.Ordinal))
                        {
                            cmdParams.Add("@value", InnovatorDataType.md5_, criteriaValue);
                        }
                        else
                        {
                            cmdParams.Add("@value", InnovatorDataType.string_, criteriaValue);
                        }

                        string tableName = GetTableName("Sequence");
                        // UPDLOCK holds the Sequence row from this read until commit, so
                        // concurrent callers wait here instead of reading the same current_value.
                        string sql =
                            "SELECT id, " +
                            $"       current_value, {Environment.NewLine}" +
                            $"       step, {Environment.NewLine}" +
                            $"       pad_to, {Environment.NewLine}" +
                            $"       pad_with, {Environment.NewLine}" +
                            $"       prefix, {Environment.NewLine}" +
                            $"       suffix {Environment.NewLine}" +
                            $"FROM   {tableName} WITH (UPDLOCK) {Environment.NewLine}" +
                            $"WHERE  {QuoteName(criteriaColumn)} = @value ";
                        var ds = serialTransAccessor.ExecuteSelectCommand(sql, cmdParams);
                        if (!ds.Eof)
                        {
                            string id = ds.GetValue<string>("id");
                            int currentValue = Conversions.ToInteger(ds["current_value", 0]);
                            int step = Conversions.ToInteger(ds["step", 1]);
                            int padTo = Conversions.ToInteger(ds["pad_to", 0]);
                            string padWith = ds.GetValue<string>("pad_with") ?? string.Empty;
                            string prefix = ds.GetValue<string>("prefix") ?? string.Empty;
                            string suffix = ds.GetValue<string>("suffix") ?? string.Empty;

                            // For example, current_value 41 with step 1 gives 42. Overflowing
                            // Int32 throws, committed stays false, and the transaction is rolled
                            // back.
                            currentValue = checked(currentValue + step);

                            cmdParams = new InnovatorDBCommandParameterCollection();
                            cmdParams.Add("@id", InnovatorDataType.md5_, id);
                            cmdParams.Add("@value", InnovatorDataType.integer_, currentValue);

                            sql = "UPDATE " + tableName + " SET current_value=@value WHERE id=@id";
                            serialTransAccessor.ExecuteSQL(sql, cmdParams);

                            rv = currentValue.ToString(CultureInfo.InvariantCulture);
                            int len = rv.Length;
                            // padWith is prepended padTo minus the digit count times. With 42,
                            // padTo 6 and padWith "0", four zeros give "000042"; prefix "A" then
                            // gives "A000042". A multi-character padWith is repeated whole, and an
                            // empty one adds nothing.
                            for (int i = 1; i <= padTo - len; i += 1)
                            {
                                rv = padWith + rv;
                            }

                            rv = prefix + rv + suffix;
                        }

                        // Reached even when no row matched, so that case still commits and returns
                        // an empty string.
                        committed = true;
                        return rv;
                    }
                    finally
                    {
                        if (committed)
                        {
                            serialTransAccessor.CommitTransaction();
                        }
                        else
                        {
                            serialTransAccessor.RollbackTransaction();
                        }
                    }
                }
                finally
                {
                    serialTransAccessor.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Checks only the session's default schema.
        /// </summary>
        public override bool TableExists(string tableName)
        {
            string dbSchema = GetDefaultSchemaName();

            return TableExists(dbSchema, tableName);
        }

        /// <summary>
        /// Looks in INFORMATION_SCHEMA.TABLES and excludes views, so a view with this name does not
        /// count as a table.
        /// </summary>
        public override bool TableExists(string schemaName, string tableName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@tableName", InnovatorDataType.string_, tableName
                },
                {
                    "@schemaName", InnovatorDataType.string_, schemaName
                },
                {
                    "@type", InnovatorDataType.string_, "VIEW"
                }
            };

            var ds = ExecuteSelectCommand("SELECT 1 " + "FROM   [INFORMATION_SCHEMA].[TABLES] " +
                                          "WHERE  [TABLE_NAME] = @tableName " + "       AND [TABLE_SCHEMA] = @schemaName " +
                                          "       AND [TABLE_TYPE] <> @type ", cmdParams);
            return !ds.Eof;
        }

        /// <summary>
        /// Matches a view by name in any schema.
        /// </summary>
        public override bool ViewExists(string viewName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@name", InnovatorDataType.string_, viewName
                },
                {
                    "@type", InnovatorDataType.string_, "VIEW"
                }
            };

            var ds = ExecuteSelectCommand("SELECT * " + "FROM   [INFORMATION_SCHEMA].[TABLES] " +
                                          "WHERE  [TABLE_NAME] = @name " + "       AND [TABLE_TYPE] = @type ", cmdParams);
            return !ds.Eof;
        }

        /// <summary>
        /// object_id resolves the name with "secured." put in front, so this finds any object in
        /// that schema with that name.
        /// </summary>
        public override bool SecuredFunctionExists(string functionName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@name", InnovatorDataType.string_, "secured." + functionName
                }
            };

            var ds = ExecuteSelectCommand("SELECT * " + "FROM   sysobjects " + "WHERE  id = object_id(@name)", cmdParams);
            return !ds.Eof;
        }

        public override bool TableColumnExists(string tableName, string columnName)
        {
            string dbSchema = GetDefaultSchemaName();

            return TableColumnExists(dbSchema, tableName, columnName);
        }

        /// <summary>
        /// Checks INFORMATION_SCHEMA.COLUMNS for an exact match of schema, table and column.
        /// </summary>
        public override bool TableColumnExists(string schemaName, string tableName, string columnName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@schemaName", InnovatorDataType.string_, schemaName
                },
                {
                    "@table_nm", InnovatorDataType.string_, tableName
                },
                {
                    "@column_nm", InnovatorDataType.string_, columnName
                }
            };

            var ds = ExecuteSelectCommand("SELECT 1 " + "FROM   [INFORMATION_SCHEMA].[COLUMNS] " +
                                          "WHERE  [TABLE_NAME] = @table_nm " + "       AND [TABLE_SCHEMA] = @schemaName " +
                                          "       AND [COLUMN_NAME] = @column_nm ", cmdParams);
            return !ds.Eof;
        }

        /// <summary>
        /// Returns the name of the first PK object whose parent is a user table with this name, or
        /// an empty string.
        /// </summary>
        public override string GetExistentPKName(string tableName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@name", InnovatorDataType.string_, tableName
                },
                {
                    "@type", InnovatorDataType.string_, "U"
                },
                {
                    "@xtype", InnovatorDataType.string_, "PK"
                }
            };
            string rv = string.Empty;
            var ds = ExecuteSelectCommand("SELECT [NAME] AS [pkName] " + "FROM   [sysobjects] " +
                                          "WHERE  [parent_obj] = (SELECT [ID] " + "                       FROM   [sysobjects] " +
                                          "                       WHERE  [NAME] = @name " +
                                          "                              AND [TYPE] = @type) " +
                                          "       AND [XTYPE] = @xtype "
                , cmdParams);
            if (!ds.Eof)
            {
                rv = ds.GetValue<string>("pkName") ?? string.Empty;
            }

            return rv;
        }

        public override string GetNewPKName()
        {
            string name = GetNextSequenceValue("name", "DB Constraint Number");

            if (!string.IsNullOrEmpty(name))
            {
                name = "pk" + name;
                if (name.Length > 30) // Max length for PK name
                {
                    throw new InnovatorDatabaseException("GetNewPKName: primary key name is too long (" + name + ").");
                }
            }

            return name;
        }

        /// <summary>
        /// Returns the first unique constraint on the table whose name does not match the
        /// UC_…_ConfigId_Generation pattern used by AddVersionUniqueConstraint. Returns an empty
        /// string when there is none.
        /// </summary>
        public override string GetExistentUConstrName(string tableName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@name", InnovatorDataType.string_, tableName
                },
                {
                    "@type", InnovatorDataType.string_, "U"
                },
                {
                    "@xtype", InnovatorDataType.string_, "UQ"
                },
                {
                    "@template", InnovatorDataType.string_, "UC_%_ConfigId_Generation"
                }
            };
            string rv = string.Empty;
            var ds = ExecuteSelectCommand("SELECT [NAME] AS [uconstrName] " + "FROM   [sysobjects] " +
                                          "WHERE  [parent_obj] = (SELECT [ID] " + "                       FROM   [sysobjects] " +
                                          "                       WHERE  [NAME] = @name " +
                                          "                              AND [TYPE] = @type) " +
                                          "       AND [XTYPE] = @xtype " + "       AND [NAME] NOT LIKE @template"
                , cmdParams);
            if (!ds.Eof)
            {
                rv = ds.GetValue<string>("uconstrName") ?? string.Empty;
            }

            return rv;
        }

        /// <summary>
        /// Lists every constraint that INFORMATION_SCHEMA records as using this table and column,
        /// across all schemas. Empty names throw a plain Exception.
        /// </summary>
        public override Collection<string> GetConstraintByTableAndColumn(string tableName, string columnName)
        {
            if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(columnName))
            {
                throw new Exception("Table and Column name cannot be empty.");
            }

            var constraintCollection = new Collection<string>();

            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@table_name", InnovatorDataType.string_, tableName
                },
                {
                    "@column_name", InnovatorDataType.string_, columnName
                }
            };

            var ds = ExecuteSelectCommand(
                "SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE WHERE TABLE_NAME = @table_name AND COLUMN_NAME = @column_name",
                cmdParams);

            while (!ds.Eof)
            {
                constraintCollection.Add(ds.Fields.GetValue(0).ToString());
                ds.MoveNext();
            }

            return constraintCollection;
        }

        /// <summary>
        /// Lists indexes that cover the column, leaving out those created to back a unique
        /// constraint.
        /// </summary>
        public override Collection<string> GetIndexesByTableAndColumn(string tableName, string columnName)
        {
            if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(columnName))
            {
                throw new Exception("Table and Column name cannot be empty.");
            }

            var indexesCollection = new Collection<string>();

            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@table_name", InnovatorDataType.string_, tableName
                },
                {
                    "@column_name", InnovatorDataType.string_, columnName
                },
                {
                    "@int_0", InnovatorDataType.integer_, 0
                },
            };

            var ds = ExecuteSelectCommand(
                "SELECT IndexName = ind.name " +
                "FROM sys.indexes ind " +
                " INNER JOIN sys.index_columns ic ON ind.object_id = ic.object_id and ind.index_id = ic.index_id " +
                " INNER JOIN sys.columns col ON ic.object_id = col.object_id and ic.column_id = col.column_id " +
                " INNER JOIN sys.tables t ON ind.object_id = t.object_id " +
                " WHERE t.name = @table_name AND col.name = @column_name AND ind.is_unique_constraint = @int_0 ",
                cmdParams);

            while (!ds.Eof)
            {
                indexesCollection.Add(ds.Fields.GetValue(0).ToString());
                ds.MoveNext();
            }

            return indexesCollection;
        }

        /// <summary>
        /// Like the pk, ind and fk generators, this takes its number from the shared "DB Constraint
        /// Number" sequence, so names of all four kinds get distinct numbers.
        /// </summary>
        public override string GetNewUConstrName()
        {
            string name = GetNextSequenceValue("name", "DB Constraint Number");
            if (!string.IsNullOrEmpty(name))
            {
                name = "un" + name;
                if (name.Length > 30) // Max length for Unique constraint name
                {
                    throw new InnovatorDatabaseException("GetNewUConstrName: unique constraint name is too long (" +
                                                         name + ").");
                }
            }

            return name;
        }

        // Foreign Keys
        public override string GetExistentFKName(string tableName, string columnName)
        {
            return _GetExistentFKName(tableName, columnName, "F");
        }

        public override string GetExistentDefConstrName(string tableName, string columnName)
        {
            return _GetExistentFKName(tableName, columnName, "D");
        }

        /// <summary>
        /// Finds the first constraint of the given sysobjects type on one column of a user table: F
        /// for a foreign key, D for a default. Returns an empty string when there is none.
        /// </summary>
        private string _GetExistentFKName(string tableName, string columnName, string type)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@table_nm", InnovatorDataType.string_, tableName
                },
                {
                    "@column_nm", InnovatorDataType.string_, columnName
                },
                {
                    "@type1", InnovatorDataType.string_, "U"
                },
                {
                    "@type2", InnovatorDataType.string_, type
                }
            };
            var ds = ExecuteSelectCommand(
                "DECLARE @tableID int;\r\n" +
                "SELECT @tableID=[ID] FROM [sysobjects] WHERE [NAME]=@table_nm AND [TYPE]=@type1;\r\n" +
                "SELECT [NAME] AS [resName] FROM [sysobjects]\r\n" +
                "WHERE\r\n" +
                " [ID] IN (\r\n" +
                "     SELECT [CONSTID] FROM [sysconstraints]\r\n" +
                "     WHERE\r\n" +
                "      [ID]=@tableID AND\r\n" +
                "      [COLID]=(SELECT [COLID] FROM [syscolumns] WHERE [ID]=@tableID AND [NAME]=@column_nm)\r\n" +
                "    ) AND [TYPE]=@type2;"
                , cmdParams);

            if (!ds.Eof)
            {
                return ds.GetValue<string>("resName") ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Same scheme as GetNewPKName, with the prefix "fk".
        /// </summary>
        public override string GetNewFKName()
        {
            string name = GetNextSequenceValue("name", "DB Constraint Number");
            if (!string.IsNullOrEmpty(name))
            {
                name = "fk" + name;
                if (name.Length > 30) // Max length for FK name
                {
                    throw new InnovatorDatabaseException("GetNewFKName: foreign key name is too long (" + name +
                                                         ")");
                }
            }

            return name;
        }

        /// <summary>
        /// Returns the description twice, as a two-element array.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Is not used in server core", false)]
        public override string[] ParseDBError(string errorDescription)
        {
            return new[]
            {
                errorDescription,
                errorDescription
            };
        }

        /// <summary>
        /// When the connection node has a new_object_owner attribute, its value is wrapped in
        /// brackets and followed by a dot. CreateTable uses this as the table prefix.
        /// </summary>
        public override string GetDBObjectOwnerPrefix()
        {
            string owner = databaseConnectNd.GetAttribute("new_object_owner");
            if (!string.IsNullOrEmpty(owner))
            {
                return "[" + owner + "].";
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps data types to SqlDbType for parameters. Any type not listed, such as a plain
        /// default value, throws ArgumentOutOfRangeException.
        /// </summary>
        internal static SqlDbType GetSqlDbType(InnovatorDataType innDataType)
        {
            SqlDbType rv;
            switch (innDataType)
            {
                case InnovatorDataType.boolean_:
                    rv = SqlDbType.Char;
                    break;
                case InnovatorDataType.color_:
                    rv = SqlDbType.Char;
                    break;
                case InnovatorDataType.date_:
                    rv = SqlDbType.DateTime;
                    break;
                case InnovatorDataType.decimal_:
                    rv = SqlDbType.Decimal;
                    break;
                case InnovatorDataType.text_:
                    rv = SqlDbType.NVarChar;
                    break;
                case InnovatorDataType.float_:
                    rv = SqlDbType.Float;
                    break;
                case InnovatorDataType.formatted_text_:
                    rv = SqlDbType.NVarChar;
                    break;
                case InnovatorDataType.foreign_:
                    rv = SqlDbType.NVarChar;
                    break;
                case InnovatorDataType.string_:
                    rv = SqlDbType.NVarChar;
                    break;
                case InnovatorDataType.integer_:
                    rv = SqlDbType.Int;
                    break;
                case InnovatorDataType.item_:
                    rv = SqlDbType.Char;
                    break;
                case InnovatorDataType.md5_:
                    rv = SqlDbType.Char;
                    break;
                case InnovatorDataType.ml_string_:
                    rv = SqlDbType.NVarChar;
                    break;
                case InnovatorDataType.ansi_string_:
                    rv = SqlDbType.VarChar;
                    break;
                case InnovatorDataType.ansi_text_:
                    rv = SqlDbType.VarChar;
                    break;
                case InnovatorDataType.global_version_:
                case InnovatorDataType.ubigint_:
                    rv = SqlDbType.Binary;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(innDataType),
                        string.Format(CultureInfo.InvariantCulture, "SQL Server DB Type has no sence for {0} Innovator Data Type",
                            innDataType.ToString()));
            }

            return rv;
        }

        /// <summary>
        /// Gives the fixed parameter size for each type. -1 marks the MAX text types, and 0 means
        /// the type fixes no size.
        /// </summary>
        internal static int GetSqlDbTypeSize(InnovatorDataType innDataType)
        {
            int rv;
            switch (innDataType)
            {
                case InnovatorDataType.md5_:
                    rv = 32;
                    break;
                case InnovatorDataType.boolean_:
                    rv = 1;
                    break;
                case InnovatorDataType.color_:
                    rv = 7;
                    break;
                case InnovatorDataType.global_version_:
                case InnovatorDataType.ubigint_:
                    rv = 8;
                    break;
                case InnovatorDataType.formatted_text_:
                case InnovatorDataType.ansi_text_:
                case InnovatorDataType.text_:
                    rv = -1;
                    break;
                default:
                    rv = 0;
                    break;
            }

            return rv;
        }

        /// <summary>
        /// Adds the uniqueness helper column to the table's first unique constraint, other than the
        /// config id and generation one, by dropping that constraint and recreating it under the
        /// same name with the helper column last.
        /// </summary>
        internal override void AddUniquenessHelperFromUniqueConstraint(string tableName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {"@int_1", InnovatorDataType.integer_, 1},
                {"@str_UNIQUE", InnovatorDataType.string_, "UNIQUE"},
                {"@UC_ConfigId_Generation", InnovatorDataType.string_,
                    string.Format(CultureInfo.InvariantCulture, "UC_{0}_ConfigId_Generation", tableName)},
                {"@table_name", InnovatorDataType.string_, tableName},
                {"@str_empty", InnovatorDataType.string_, string.Empty},
                {"@str_comma", InnovatorDataType.string_, ","},
                {"@sql_drop_constraint", InnovatorDataType.string_,
                    string.Format(CultureInfo.InvariantCulture, "ALTER TABLE [{0}] DROP CONSTRAINT ", tableName)},
                {"@sql_add_constraint_pt1", InnovatorDataType.string_,
                    string.Format(CultureInfo.InvariantCulture, "ALTER TABLE  [{0}] ADD CONSTRAINT ", tableName)},
                {"@sql_add_constraint_pt2", InnovatorDataType.string_, " UNIQUE ("},
                {"@sql_add_constraint_pt3", InnovatorDataType.string_, ")"},
                {"@str_UNIQUENESS_HELPER", InnovatorDataType.string_, " [ARAS:UNIQUENESS_HELPER]"}
            };

            // Each column name is followed by a comma, so "a," plus "b," plus the helper gives
            // "a,b, [helper]" with no extra separator. If the constraint has no columns, @COLUMNS
            // stays empty and nothing is dropped.
            ExecuteSQL(
                "DECLARE @CONSTRAINT_NAME NVarchar(100); " +
                "SET @CONSTRAINT_NAME =(SELECT TOP (@int_1) [CONSTRAINT_NAME] FROM INFORMATION_SCHEMA.[TABLE_CONSTRAINTS] " +
                "WHERE CONSTRAINT_TYPE=@str_UNIQUE AND  CONSTRAINT_NAME<>@UC_ConfigId_Generation AND [TABLE_NAME]=@table_name) " +
                "DECLARE @COLUMNS VARCHAR(MAX); SET @COLUMNS =@str_empty;" +
                "SELECT @COLUMNS = @COLUMNS + COLUMN_NAME + @str_comma " +
                "FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE " +
                "WHERE [TABLE_NAME]=@table_name AND CONSTRAINT_NAME= @CONSTRAINT_NAME " +
                "IF @COLUMNS <> @str_empty " +
                "BEGIN " +
                "	DECLARE @Sql NVARCHAR(MAX); " +
                "	SET @Sql = @sql_drop_constraint +  @CONSTRAINT_NAME; " +
                "	EXEC sp_executesql @Sql; " +
                "	SET @COLUMNS = @COLUMNS + @str_UNIQUENESS_HELPER; " +
                "	SET @Sql = @sql_add_constraint_pt1 + @CONSTRAINT_NAME + @sql_add_constraint_pt2 + @COLUMNS + @sql_add_constraint_pt3; " +
                "	EXEC sp_executesql @Sql; " +
                "END",
                cmdParams);
        }

        /// <summary>
        /// Reverses AddUniquenessHelperFromUniqueConstraint: it rebuilds the same constraint with
        /// every column except the helper column.
        /// </summary>
        internal override void DropUniquenessHelperFromUniqueConstraint(string tableName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {"@int_1", InnovatorDataType.integer_, 1},
                {"@str_UNIQUE", InnovatorDataType.string_, "UNIQUE"},
                {"@UC_ConfigId_Generation", InnovatorDataType.string_,
                    string.Format(CultureInfo.InvariantCulture, "UC_{0}_ConfigId_Generation", tableName)},
                {"@table_name", InnovatorDataType.string_, tableName},
                {"@str_empty", InnovatorDataType.string_, string.Empty},
                {"@str_comma", InnovatorDataType.string_, ","},
                {"@sql_drop_constraint", InnovatorDataType.string_,
                    string.Format(CultureInfo.InvariantCulture, "ALTER TABLE [{0}] DROP CONSTRAINT ", tableName)},
                {"@sql_add_constraint_pt1", InnovatorDataType.string_,
                    string.Format(CultureInfo.InvariantCulture, "ALTER TABLE  [{0}] ADD CONSTRAINT ", tableName)},
                {"@sql_add_constraint_pt2", InnovatorDataType.string_, " UNIQUE ("},
                {"@sql_add_constraint_pt3", InnovatorDataType.string_, ")"},
                {"@str_UNIQUENESS_HELPER", InnovatorDataType.string_, "ARAS:UNIQUENESS_HELPER"}
            };

            // The helper column is filtered out, and LEFT removes the trailing comma. For example,
            // "a,b," becomes "a,b" before the constraint is re-added.
            ExecuteSQL(
                "DECLARE @CONSTRAINT_NAME NVarchar(100); " +
                "SET @CONSTRAINT_NAME =(SELECT TOP (@int_1) [CONSTRAINT_NAME] FROM INFORMATION_SCHEMA.[TABLE_CONSTRAINTS] " +
                "WHERE CONSTRAINT_TYPE=@str_UNIQUE AND  CONSTRAINT_NAME<>@UC_ConfigId_Generation AND [TABLE_NAME]=@table_name) " +
                "DECLARE @COLUMNS VARCHAR(MAX); SET @COLUMNS =@str_empty;" +
                "SELECT @COLUMNS = @COLUMNS + COLUMN_NAME + @str_comma " +
                "FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE " +
                "WHERE [TABLE_NAME]=@table_name AND CONSTRAINT_NAME= @CONSTRAINT_NAME AND [COLUMN_NAME]<>@str_UNIQUENESS_HELPER " +
                "IF @COLUMNS <> @str_empty " +
                "BEGIN " +
                "	DECLARE @Sql NVARCHAR(MAX); " +
                "	SET @Sql = @sql_drop_constraint +  @CONSTRAINT_NAME; " +
                "	EXEC sp_executesql @Sql; " +
                "	SET @COLUMNS = LEFT(@COLUMNS, LEN(@COLUMNS) - @int_1) " +
                "	SET @Sql = @sql_add_constraint_pt1 + @CONSTRAINT_NAME + @sql_add_constraint_pt2 + @COLUMNS + @sql_add_constraint_pt3; " +
                "	EXEC sp_executesql @Sql; " +
                "END",
                cmdParams);
        }

        /// <summary>
        /// sqlType and allowNull are placed into the statement as raw text; only the type name is
        /// quoted.
        /// </summary>
        internal override void CreateUserDefinedDataType(string typeName, string sqlType, string allowNull)
        {
            ExecuteSQL("CREATE TYPE " + QuoteName(typeName) + " FROM " + sqlType + " " + allowNull);
        }

        /// <summary>
        /// Changes a user-defined type in place. Routines that use the type as a parameter type or
        /// a column domain are saved, dropped, and recreated after the type is dropped and
        /// recreated. An exclusive application lock is held around the whole script and released at
        /// the end.
        /// </summary>
        internal override void AlterUserDefinedDataType(string typeName, string sqlType, string allowNull)
        {
            string sql =
                "EXEC Sp_getapplock \r\n" +
                "  @Resource = @locker_IR_014561, \r\n" +
                "  @LockMode = @lock_mode_exclusive\r\n" +
                "IF EXISTS (SELECT [NAME] " +
                "           FROM   [SYS].[TYPES] " +
                "           WHERE  [NAME] = @type_name) " +
                "  BEGIN " +
                "      DECLARE @ROUTINES_TABLE TABLE( " +
                "        ROUTINE_DEFINITION NVARCHAR(MAX), " +
                "        ROUTINE_NAME       NVARCHAR(128), " +
                "        ROUTINE_TYPE       NVARCHAR(20)) " +
                " " +
                "      INSERT @ROUTINES_TABLE " +
                "      SELECT SSM.[DEFINITION], " +
                "             RTN.[ROUTINE_NAME], " +
                "             RTN.[ROUTINE_TYPE] " +
                "      FROM   INFORMATION_SCHEMA.ROUTINES AS RTN " +
                "             INNER JOIN INFORMATION_SCHEMA.PARAMETERS AS PRN " +
                "               ON RTN.[SPECIFIC_NAME] = PRN.[SPECIFIC_NAME] " +
                "             INNER JOIN SYS.OBJECTS AS SO " +
                "               ON RTN.[ROUTINE_NAME] = SO.[NAME] " +
                "             INNER JOIN SYS.SQL_MODULES AS SSM " +
                "               ON SO.[OBJECT_ID] = SSM.[OBJECT_ID] " +
                "      WHERE  PRN.USER_DEFINED_TYPE_NAME = @type_name " +
                "      INSERT @ROUTINES_TABLE " +
                "      SELECT SSM.[DEFINITION], " +
                "             RTN.[ROUTINE_NAME], " +
                "             RTN.[ROUTINE_TYPE] " +
                "      FROM   INFORMATION_SCHEMA.ROUTINES AS RTN " +
                "             INNER JOIN INFORMATION_SCHEMA.COLUMN_DOMAIN_USAGE AS CDU " +
                "               ON RTN.[ROUTINE_NAME] = CDU.[TABLE_NAME] " +
                "             INNER JOIN SYS.OBJECTS AS SO " +
                "               ON RTN.[ROUTINE_NAME] = SO.[NAME] " +
                "             INNER JOIN SYS.SQL_MODULES AS SSM " +
                "               ON SO.[OBJECT_ID] = SSM.[OBJECT_ID] " +
                "      WHERE  CDU.DOMAIN_NAME = @type_name " +
                "      DECLARE ROUTINES_CURSOR CURSOR FOR " +
                "        SELECT DISTINCT * " +
                "        FROM   @ROUTINES_TABLE " +
                " " +
                "      OPEN ROUTINES_CURSOR " +
                "      DECLARE @ROUTINE_DEFINITION NVARCHAR(MAX) " +
                "      DECLARE @ROUTINE_NAME NVARCHAR(128) " +
                "      DECLARE @ROUTINE_TYPE NVARCHAR(20) " +
                "      FETCH NEXT FROM ROUTINES_CURSOR INTO @ROUTINE_DEFINITION, @ROUTINE_NAME, @ROUTINE_TYPE " +
                "      WHILE @@FETCH_STATUS = @int_0 " +
                "        BEGIN " +
                "            DECLARE @Sql NVARCHAR(200) " +
                "            IF @ROUTINE_TYPE = @str_FUNCTION " +
                "              BEGIN " +
                "                  SET @Sql=@str_DROP_FUNCTION + @ROUTINE_NAME " +
                "              END " +
                "            ELSE " +
                "              BEGIN " +
                "                  SET @Sql=@str_DROP_PROCEDURE + @ROUTINE_NAME " +
                "              END " +
                "            EXEC Sp_executesql @sql " +
                "            FETCH NEXT FROM ROUTINES_CURSOR INTO @ROUTINE_DEFINITION, @ROUTINE_NAME, @ROUTINE_TYPE " +
                "        END " +
                "      CLOSE ROUTINES_CURSOR " +
                "      DROP TYPE {0} " +
                "      CREATE TYPE {0} FROM {1} {2} " +
                "      OPEN ROUTINES_CURSOR " +
                "      FETCH NEXT FROM ROUTINES_CURSOR INTO @ROUTINE_DEFINITION, @ROUTINE_NAME, @ROUTINE_TYPE " +
                "      WHILE @@FETCH_STATUS = @int_0 " +
                "        BEGIN " +
                "            EXEC Sp_executesql @ROUTINE_DEFINITION " +
                "            FETCH NEXT FROM ROUTINES_CURSOR INTO @ROUTINE_DEFINITION, @ROUTINE_NAME, @ROUTINE_TYPE " +
                "        END " +
                "      CLOSE ROUTINES_CURSOR " +
                "      DEALLOCATE ROUTINES_CURSOR " +
                "  END " +
                "ELSE " +
                "  CREATE TYPE {0} FROM {1} {2}\r\n" +
                "EXEC Sp_releaseapplock @Resource = @locker_IR_014561 ";
            // String.Format fills {0} with the quoted type name, {1} with sqlType and {2} with
            // allowNull, so the script text itself must contain no other braces.
            sql = string.Format(CultureInfo.InvariantCulture, sql, QuoteName(typeName), sqlType, allowNull);

            // The script's fixed strings and numbers are sent as parameters, and @type_name also
            // matches the type in the catalog queries.
            var cmdParams = new InnovatorDBCommandParameterCollection
            {
                {
                    "@type_name", InnovatorDataType.string_, typeName
                },
                {
                    "@locker_IR_014561", InnovatorDataType.string_, "Locker for IR-015461"
                },
                {
                    "@lock_mode_exclusive", InnovatorDataType.string_, "Exclusive"
                },
                {
                    "@int_0", InnovatorDataType.integer_, 0
                },
                {
                    "@str_FUNCTION", InnovatorDataType.string_, "FUNCTION"
                },
                {
                    "@str_DROP_FUNCTION", InnovatorDataType.string_, "DROP FUNCTION "
                },
                {
                    "@str_DROP_PROCEDURE", InnovatorDataType.string_, "DROP PROCEDURE "
                }
            };

            ExecuteSQL(sql, cmdParams);
        }

        /// <summary>
        /// The existence check uses the raw name as a parameter, and the drop uses the quoted name,
        /// so running it again on a missing type does nothing.
        /// </summary>
        internal override void DropUserDefinedDataType(string typeName)
        {
            var cmdParams = new InnovatorDBCommandParameterCollection();
            string sql = string.Format(CultureInfo.InvariantCulture,
                "IF EXISTS ( SELECT [NAME] FROM [SYS].[TYPES] WHERE [NAME]=@user_data_type_name ) " +
                "BEGIN DROP TYPE {0} END ",
                QuoteName(typeName));

            cmdParams.Add("@user_data_type_name", InnovatorDataType.string_, typeName);
            ExecuteSQL(sql, cmdParams);
        }

        /// <summary>
        /// The constraint name is built as UC_ plus the table name plus _ConfigId_Generation. The
        /// uniqueness helper methods and GetExistentUConstrName rely on this name to skip this
        /// constraint.
        /// </summary>
        internal override void AddVersionUniqueConstraint(string tableName)
        {
            string sqlStmt = string.Format(CultureInfo.InvariantCulture,
                "ALTER TABLE {0} ADD CONSTRAINT {1} UNIQUE ([CONFIG_ID], [GENERATION])",
                QuoteName(tableName),
                QuoteName("UC_" + tableName + "_ConfigId_Generation"));
            ExecuteSQL(sqlStmt);
        }

        /// <summary>
        /// Acts only when both tables exist. The foreign key on propertyName points to the related
        /// table's id and takes a new fk name from the sequence; a matching DROP statement is built
        /// and passed to ExecuteDDL.
        /// </summary>
        internal override void AddForeignKeyConstraint(string fkTable, string fkRelatedTable, string propertyName)
        {
            if (TableExists(fkTable) && TableExists(fkRelatedTable))
            {
                string fkName = GetNewFKName();
                string sql = " ALTER TABLE " + GetTableName(fkTable) + " ADD CONSTRAINT " + fkName + " FOREIGN KEY (" +
                             QuoteName(propertyName) + ") REFERENCES " + GetTableName(fkRelatedTable) + "(id)";
                string rollback = "ALTER TABLE " + GetTableName(fkTable) + " DROP CONSTRAINT " + fkName;
                ExecuteDDL(sql, ref rollback);
            }
        }

        /// <summary>
        /// Drops the constraint by the same name that AddVersionUniqueConstraint builds.
        /// </summary>
        internal override void DropVersionUniqueConstraint(string tableName)
        {
            string sqlStmt = string.Format
                (CultureInfo.InvariantCulture, "ALTER TABLE {0} DROP CONSTRAINT {1}",
                QuoteName(tableName),
                QuoteName("UC_" + tableName + "_ConfigId_Generation"));
            ExecuteSQL(sqlStmt);
        }

        #region Disposable

        private bool _disposed;

        /// <summary>
        /// The flag makes a second Dispose call a no-op, so base disposal runs only once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                base.Dispose(disposing);
                _disposed = true;
            }
        }

        #endregion Disposable

        #region Deprecated

        /// <summary>
        /// On failure the exception includes the full SQL text; a known SQL error becomes its
        /// mapped exception instead.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Use ExecuteSelectCommand instead ", false)]
        public override InnovatorDataSet ExecuteSelect(string selectQuery)
        {
            try
            {
                return new InnovatorDataSet(ExecuteSelectNative(selectQuery));
            }
            catch (SqlException sqlEx)
            {
                if (KnownSqlExceptionsFactory.TryGetInstance(sqlEx, out var dbException))
                    throw dbException;
                throw new InnovatorDatabaseException(sqlEx.Message + " in SQL: " + selectQuery, sqlEx);
            }
        }
        
        /// <summary>
        /// Converts the type name with DataTypesConverter and delegates to the two-argument
        /// sqlCast.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Do not use in server core", false)]
        public override string sqlCast(string data, string innovatorType)
        {
            return sqlCast(data, DataTypesConverter.StringToInnDataTypes(innovatorType));
        }

        /// <summary>
        /// Adds a column to the default schema from a raw definition string, without the checks in
        /// GetColumnDefinition.
        /// </summary>
        [Obsolete(
            "Obsolete since 11 or earlier. Do not use in server core. Should be here caz of using in pathces in build procedure.",
            false)]
        public override void AddColumn(string tableName, string columnName, string columnDefinition)
        {
            string schemaName = GetDefaultSchemaName();
            AddTableColumn(schemaName, tableName, columnName, columnDefinition);
        }

        /// <summary>
        /// Inserts one row through a DataAdapter. The SELECT gives the DataTable columns for the
        /// Hashtable keys, and SqlCommandBuilder derives the INSERT statement from it. An empty
        /// table of values does nothing.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Use InsertOneRowParametrized instead.", true)]
        public override void InsertOneRow(string tableName, ref Hashtable passedHashtable)
        {
            if (tableName == null)
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (passedHashtable == null)
            {
                throw new ArgumentNullException(nameof(passedHashtable));
            }

            Hashtable qHT = passedHashtable;
            if (qHT.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            foreach (object key in qHT.Keys)
            {
                string propName = key?.ToString();

                sb.Append(SqlQueryHelper.GetSafeDbObjectName(propName));
                sb.Append(", ");
            }

            // The last two characters are dropped to remove the final ", ": "[name], [id], "
            // becomes "[name], [id]".
            string sql = " SELECT " + sb.ToString(0, sb.Length - 2) + " FROM " + SqlQueryHelper.GetSafeDbObjectName(tableName) +
                         " WHERE @int_1 = @int_0";
            using (var cmd = CreateSqlCommand(sql, CommandType.Text))
            {
                var itemsParam = new SqlParameter("@int_0", SqlDbType.BigInt);
                var notParam = new SqlParameter("@int_1", 1);
                cmd.Parameters.Add(itemsParam);
                cmd.Parameters.Add(notParam);
                using (var adapter = new SqlDataAdapter(cmd))
                {
                    using (var ds = CreateDataSet())
                    {
                        adapter.Fill(ds);
                        // Brackets are set as the quote characters for the INSERT command that the
                        // builder generates.
                        using (var sqlCmdBld = new SqlCommandBuilder(adapter))
                        {
                            sqlCmdBld.QuotePrefix = "[";
                            sqlCmdBld.QuoteSuffix = "]";

                            DataTable dataTable = ds.Tables[0];
                            DataRow newRow = dataTable.NewRow();
                            foreach (object key in qHT.Keys)
                            {
                                string propName = key?.ToString();
                                newRow[propName] = qHT[propName];
                            }

                            dataTable.Rows.Add(newRow);

                            try
                            {
                                adapter.Update(ds);
                            }
                            catch (SqlException ex)
                            {
                                DBClasses.LoggerExtensions.LoggerExtension.DbRequestFailed(_logger, ex.Message, Environment.StackTrace, sql.Substring(0, Math.Min(sql.Length, 256)).SanitizeString());
                                if (KnownSqlExceptionsFactory.TryGetInstance(ex, out var dbException))
                                    throw dbException;
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the single row matched by whereCond. It selects the key columns, copies the new
        /// values into that row, and lets SqlCommandBuilder write the UPDATE. whereCond is used as
        /// raw SQL.
        /// </summary>
        [Obsolete(
            "Obsolete since 11 or earlier. Do not use in server core. Use ExecuteUpdateCommand instead.",
            false)]
        public override void UpdateOneRow(string tableName, string whereCond, ref Hashtable passedHashtable)
        {
            if (tableName == null)
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (whereCond == null)
            {
                throw new ArgumentNullException(nameof(whereCond));
            }

            if (passedHashtable == null)
            {
                throw new ArgumentNullException(nameof(passedHashtable));
            }

            Hashtable qHT = passedHashtable;
            if (qHT.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            foreach (object key in qHT.Keys)
            {
                string propName = key?.ToString();

                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(SqlQueryHelper.GetSafeDbObjectName(propName));
            }

            // SqlCommandBuilder needs a key column in the SELECT to build an UPDATE, so [ID] is
            // added when the keys do not include "id". This check is case-sensitive.
            if (!qHT.Contains("id"))
            {
                sb.Append(", [ID]");
            }

            string sql = "SELECT " + sb.ToString() + " FROM " + GetTableName(tableName) + " " + whereCond +
                         " /*(IR-012208) UpdateOneRow marker*/";
            using (var cmd = CreateSqlCommand(sql, CommandType.Text))
            {
                using (var adapter = new SqlDataAdapter(cmd))
                {
                    using (var ds = CreateDataSet())
                    {
                        adapter.Fill(ds);
                        using (var sqlCmdBld = new SqlCommandBuilder(adapter))
                        {
                            sqlCmdBld.QuotePrefix = "[";
                            sqlCmdBld.QuoteSuffix = "]";

                            DataTable dataTable = ds.Tables[0];
                            // More than one matching row throws before any value is changed.
                            if (dataTable.Rows.Count > 1)
                            {
                                throw new InnovatorDatabaseException("UpdateOneRow error: SELECT return more then one row in SQL: " + sql);
                            }

                            DataRow updRow = dataTable.Rows[0];
                            foreach (object key in qHT.Keys)
                            {
                                string propName = key?.ToString();
                                updRow[propName] = qHT[propName];
                            }

                            try
                            {
                                adapter.Update(ds);
                            }
                            catch (SqlException ex)
                            {
                                _logger.LogError("DbRequest   Sql: {Sql} Exception: {Exception} StackTrace: {StackTrace}",
                                                sql.Substring(0, Math.Min(sql.Length, 256)).SanitizeString(), ex.Message, Environment.StackTrace);
                                if (KnownSqlExceptionsFactory.TryGetInstance(ex, out var dbException))
                                    throw dbException;
                                throw;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Creates lock object.
        /// </summary>
        /// <returns>Interface that provides logic to lock/unlock specified resources in current database implementation.</returns>
        /// <remarks>
        /// Due to MSSQL specific behavior dbo.sp_getapplock lock is released at commit/rollback time,
        /// so this method can be called only inside active transaction.
        /// </remarks>
        public override ILocker CreateDatabaseLocker()
        {
            // The locker is bound to the current transaction, so its locks end when that
            // transaction commits or rolls back.
            if (!HasActiveTransaction)
                throw new InvalidOperationException(
                    "Sql server database doesn't have active transaction. Begin transaction before calling this method.");

            var locker = new SQLServerDatabaseLocker();
            locker.SetLockTransaction(CurrentTransaction);
            return locker;
        }

        /// <summary>
        /// READCOMMITTEDLOCK makes reads take shared locks instead of reading row versions. With
        /// fullStatement false, only the hint name is returned, for use inside an existing WITH
        /// list.
        /// </summary>
        public override string GetIsolationLevelSqlHintsForCacheQueries(bool fullStatement = true)
        {
            return fullStatement ? " WITH (READCOMMITTEDLOCK) " : "READCOMMITTEDLOCK";
        }

        /// <summary>
        /// Matches SQL that starts with optional spaces followed by SET and ROWCOUNT, in any letter
        /// case. ExecutePageSelectByParams uses it to skip adding its own row limit.
        /// </summary>
        internal static Regex TopSpecifiedRegEx = new Regex(@"^[ ]*(SET)[ ]*(ROWCOUNT)[ ]*", RegexOptions.IgnoreCase);
    }
}
