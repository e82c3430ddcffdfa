/*
 * Base for database engines: derived classes supply SQL text, schema changes and commands through
 * abstract members, while this class funnels convenience overloads into them. Connection and
 * transaction calls are routed to one of three interactors. A derived class must call
 * InitInteractors before using those calls, which makes the regular interactor active.
 * ExecuteAsPrivilegedUser and ExecuteAsRegularInSeparateConnectionPool swap the active interactor,
 * run an action inside open, begin, commit or rollback, and close, then restore the previous one.
 * Parameter names and ID lists are checked here before going into SQL text, and Dispose releases
 * all three interactors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core
{
    public abstract class InnovatorDatabase : IDisposable, IInnovatorDatabase
    {
        #region fields and properties

        /// <summary>
        /// Command timeout in seconds.
        /// </summary>
        private int _cmdTimeout = 3900;

        protected string databaseName;
        protected string databaseConnectType;
        /// <summary>
        /// The connection configuration element handed to the constructor, kept for derived
        /// classes.
        /// </summary>
        protected System.Xml.XmlElement databaseConnectNd;

        /// <summary>
        /// The three interactors are set together by InitInteractors and disposed and nulled by
        /// Dispose.
        /// </summary>
        private InnovatorDatabaseInteractor _privilegedInteractor;
        private InnovatorDatabaseInteractor _regularInteractor;
        private InnovatorDatabaseInteractor _regularInSeparateConnectionPoolInteractor;

        /// <summary>
        /// Null until InitInteractors runs, so every member that forwards to it would throw a
        /// NullReferenceException before then.
        /// </summary>
        protected InnovatorDatabaseInteractor ActiveInteractor { get; private set; }

        /// <summary>
        /// Zero or negative values are ignored, so setting 0 keeps the current value, which is 3900
        /// seconds by default.
        /// </summary>
        public int CommandTimeout
        {
            get { return _cmdTimeout; }
            set
            {
                if (value > 0)
                    _cmdTimeout = value;
            }
        }
        /// <summary>
        /// These follow whichever interactor is active, so inside the ExecuteAs helpers they report
        /// the switched connection.
        /// </summary>
        public virtual bool HasActiveTransaction => ActiveInteractor.HasActiveTransaction;
        public virtual ConnectionState ConnectionState => ActiveInteractor.ConnectionState;
        internal virtual Microsoft.Data.SqlClient.SqlConnection CurrentConnection => ActiveInteractor.CurrentConnection;
        internal virtual Microsoft.Data.SqlClient.SqlTransaction CurrentTransaction => ActiveInteractor.CurrentTransaction;
        #endregion

        #region  .ctors

        /// <summary>
        /// Only stores the element; interactors are supplied later through InitInteractors.
        /// </summary>
        protected InnovatorDatabase(System.Xml.XmlElement databaseConnectionXmlElement)
        {
            databaseConnectNd = databaseConnectionXmlElement;
        }
        /// <summary>
        /// The regular interactor is active by default; the other two become active only through
        /// the Switch methods or the ExecuteAs helpers.
        /// </summary>
        protected void InitInteractors(InnovatorDatabaseInteractor privilegedInteractor, InnovatorDatabaseInteractor regularInteractor, InnovatorDatabaseInteractor regularInSeparateConnectionPoolInteractor)
        {
            _privilegedInteractor = privilegedInteractor;
            _regularInteractor = regularInteractor;
            _regularInSeparateConnectionPoolInteractor = regularInSeparateConnectionPoolInteractor;

            ActiveInteractor = _regularInteractor;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Members marked obsolete with a false flag only produce a warning when called.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Use ExecuteSelectCommand instead.", false)]
        public abstract InnovatorDataSet ExecuteSelect(string selectQuery);

        [Obsolete("Obsolete since 11 or earlier. Is not used in server core", false)]
        public abstract InnovatorDataSet CallSelect(string procName, ref Hashtable args);

        [Obsolete("Obsolete since 11 or earlier. Is not used in server core", false)]
        public abstract object CallSelectScalar(string procName, ref Hashtable args);

        /// <summary>
        /// The true flag makes any call to this member a compile error.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Use InsertOneRowParametrized instead.", true)]
        public abstract void InsertOneRow(string tableName, ref Hashtable hTable);

        [Obsolete("Obsolete since 11 or earlier. Do not use in server core", false)]
        public abstract string sqlCast(string data, string innovatorType);

        [Obsolete("Obsolete since 11 or earlier. Is not used in server core", false)]
        public abstract String[] ParseDBError(string errorDescription);

        [Obsolete("Obsolete since 11 or earlier. Do not use in server core. Should be here caz of using in pathces in build procedure.", false)]
        public abstract void AddColumn(string tableName, string columnName, string columnDefinition);

        /// <summary>
        /// Reached through ExecutePageSelect, which passes a new empty parameter collection.
        /// </summary>
        [Obsolete("Obsolete since 11 SP10. Is not used in server core", false)]
        internal abstract InnovatorDataSet ExecutePageSelectByParams(string sql, int curPage, int pageSize, string orderBy, ref int itemCount, int maxRecords, InnovatorDBCommandParameterCollection dbParams);

        [Obsolete("Obsolete since 11 or earlier. Do not use in server core. Use ExecuteUpdateCommand instead.", false)]
        public abstract void UpdateOneRow(string tableName, string whereCond, ref Hashtable hTable);

        internal abstract InnovatorDataSet ExecuteSelectCommand(QueryDataInfo query);
        internal abstract int ExecuteSQL(InnovatorDBCommand cmd);
        public abstract bool ExecuteDDL(string sql, ref string rollbackSql);

        internal abstract InnovatorDBCommand CreateCommand(string cmdText, CommandType commandType, InnovatorDBCommandParameterCollection cmdParams);

        public abstract string QuoteName(string name);
        public abstract string QuoteValue(string value);
        public abstract string GetTableName(ItemTypeInfo itemType);
        internal abstract string GetTableName(RelationshipTypeInfo relationshipType);
        public abstract string sqlNull();
        public abstract string sqlNow();
        public abstract string sqlNewId();
        public abstract string sqlSubstring();
        public abstract string sqlLength();
        public abstract string sqlStringPlus();
        /// <summary>
        /// Main cast and type members; the shorter versions further down call them with null
        /// length, precision and scale.
        /// </summary>
        internal abstract string sqlCast(string data, InnovatorDataType innovatorType, int? storedLength, int? prec, int? scale);
        public abstract string sqlSelectFromNothing();
        public abstract string ConvertDotNetDateToSqlDate(DateTime dt, InnovatorDBCommandParameterCollection dbCmdParams);
        internal abstract string GetSQLType(InnovatorDataType dataType, int? storedLength, int? prec, int? scale);
        internal abstract bool IsValidDbCollation(string collation);

        public abstract void CreateTable(string tableName);

        public abstract void CreateTable(string tableName, bool isHeap);

        public abstract void RenameTable(string oldTableName, string newTableName);

        public abstract void DropTable(string tableName);

        public abstract void DropView(string viewName);

        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public abstract void DropSecuredFunction(string instanceName);

        public abstract void RebuildSqlModule(string moduleName, string scheme);

        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public abstract void CreateStubSecuredFunction(string instanceName, System.Xml.XmlElement item);

        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public abstract void CreateSecuredFunction(string instanceName, string permissionClause, bool isPolymorphic);

        [Obsolete("Obsolete since 11.0 SP5. Do not use in core.", false)]
        public abstract void RenameSecuredFunction(string oldInstanceName, string newInstanceName, string permissionClause);

        internal abstract void AddColumn(string tableName, InnovatorDBColumn column);

        internal abstract void AddTableColumn(string schemaName, string tableName, InnovatorDBColumn column, string accessToken);

        public abstract void RenameColumn(string tableName, string oldColumnName, string newColumnName);

        internal abstract void AlterTableColumn(string schemaName, string tableName, InnovatorDBColumn column, string accessToken);

        public abstract void DropColumn(string tableName, string columnName);
        internal abstract void DropTableColumn(string schemaName, string tableName, string columnName, string accessToken);

        public abstract void AddColumnConstraints(string tableName, string columnName, string defaultConstr);

        public abstract void DropColumnConstraints(string tableName, string columnName);

        public abstract string GetExistentIndexName(string tableName, string columnName);

        public abstract string GetNewIndexName();

        public abstract void AddIndex(string tableName, string columnName);

        /// <summary>
        /// The DBIndexInfo overloads take a full index description, including included columns and
        /// uniqueness, where the older overloads take one table and one column.
        /// </summary>
        internal abstract void AddIndex(DBIndexInfo index);

        public abstract void RemoveIndex(string tableName, string columnName);

        internal abstract void RemoveIndex(DBIndexInfo index);

        internal abstract void InsertOneRowParametrized(string tableName, InnovatorDBCommandParameterCollection cmdParamCollection);

        internal abstract void InsertOneRowParametrized(string tableName, InnovatorDBCommandParameterCollection cmdParamCollection, IExceptionNormalizer normalizer);

        public abstract bool TableExists(string tableName);
        public abstract bool TableExists(string schemaName, string tableName);

        public abstract bool ViewExists(string viewName);

        public abstract bool SecuredFunctionExists(string functionName);

        public abstract bool TableColumnExists(string tableName, string columnName);
        public abstract bool TableColumnExists(string schemaName, string tableName, string columnName);

        public abstract string GetNextSequenceValue(string criteriaColumn, string criteriaValue);

        public abstract string GetExistentPKName(string tableName);

        public abstract string GetNewPKName();

        public abstract string GetExistentUConstrName(string tableName);

        public abstract Collection<string> GetConstraintByTableAndColumn(string tableName, string columnName);

        public abstract Collection<string> GetIndexesByTableAndColumn(string tableName, string columnName);

        public abstract string GetNewUConstrName();

        public abstract string GetExistentFKName(string tableName, string columnName);

        public abstract string GetNewFKName();

        public abstract string GetExistentDefConstrName(string tableName, string columnName);
        internal abstract string GetDefaultSchemaName();
        internal abstract string GetColumnDefinition(InnovatorDBColumn column, ActionOnDbTableColumn action);

        internal abstract void AddSecuredStringColumnProtection(string tableName, string columnName, string accessToken);

        internal abstract void RemoveSecuredStringColumnProtection(string tableName, string columnName, string accessToken);

        internal abstract void CreateUserDefinedDataType(string typeName, string sqlType, string allowNull);

        internal abstract void AlterUserDefinedDataType(string typeName, string sqlType, string allowNull);

        internal abstract void DropUserDefinedDataType(string typeName);

        internal abstract void DropUniquenessHelperFromUniqueConstraint(string tableName);

        internal abstract void AddUniquenessHelperFromUniqueConstraint(string tableName);

        internal abstract void AddVersionUniqueConstraint(string tableName);

        internal abstract void DropVersionUniqueConstraint(string tableName);

        internal abstract void AddForeignKeyConstraint(string fkTable, string fkRelatedTable, string propertyName);

        /// <summary>
        /// Always reads and writes the regular interactor, even while another is active, so it sets
        /// the default level only for transactions begun on the regular connection.
        /// </summary>
        public virtual IsolationLevel IsolationLevel
        {
            get => _regularInteractor.DbIsolationLevel;
            set { _regularInteractor.DbIsolationLevel = value; }
        }
        public virtual Microsoft.Data.SqlClient.ApplicationIntent ApplicationIntent => ActiveInteractor.ApplicationIntent;
        public abstract string EngineEdition { get; }
        public abstract string DatabaseServerName { get; }
        public abstract ILocker CreateDatabaseLocker();
        public abstract string GetIsolationLevelSqlHintsForCacheQueries(bool fullStatement = true);

        /// <summary>
        /// Connection and transaction calls forward to the active interactor; the parameterless
        /// BeginTransaction uses that interactor's DbIsolationLevel.
        /// </summary>
        public virtual void OpenConnection()
        {
            ActiveInteractor.OpenConnection();
        }

        public virtual void CloseConnection()
        {
            ActiveInteractor.CloseConnection();
        }

        public virtual void BeginTransaction()
        {
            ActiveInteractor.BeginTransaction();
        }

        /// <summary>
        /// Not virtual, unlike the parameterless overload, so derived overrides of that overload
        /// don't affect this one.
        /// </summary>
        public void BeginTransaction(IsolationLevel level)
        {
            ActiveInteractor.BeginTransaction(level);
        }

        public virtual void CommitTransaction()
        {
            ActiveInteractor.CommitTransaction();
        }

        public virtual void RollbackTransaction()
        {
            ActiveInteractor.RollbackTransaction();
        }

        public void RollbackAndClose()
        {
            ActiveInteractor.RollbackAndClose();
        }


        [Obsolete("Obsolete since 11 or earlier. Is not used in server core", false)]
        public InnovatorDataSet ExecutePageSelect(string sql, int curPage, int pageSize, string orderBy, ref int itemCount, int maxRecords)
        {
            return ExecutePageSelectByParams(sql, curPage, pageSize, orderBy, ref itemCount, maxRecords, new InnovatorDBCommandParameterCollection());
        }

        /// <summary>
        /// A null parameter collection is passed on unchanged to the abstract CreateCommand, unlike
        /// CreateCommand(string), which supplies an empty one.
        /// </summary>
        public InnovatorDataSet ExecuteSelectCommand(string cmdText)
        {
            return ExecuteSelectCommand(cmdText, null);
        }

        public InnovatorDataSet ExecuteSelectCommand(string cmdText, InnovatorDBCommandParameterCollection cmdParameterCollection)
        {
            // Builds a text command and runs it through the static overload.
            return ExecuteSelectCommand(CreateCommand(cmdText, cmdParameterCollection));
        }

        /// <summary>
        /// Static, so it uses no interactor of this instance and only calls ExecuteReader on the
        /// command.
        /// </summary>
        internal static InnovatorDataSet ExecuteSelectCommand(InnovatorDBCommand cmd)
        {
            return cmd.ExecuteReader();
        }


        /// <summary>
        /// Both public overloads reach the three-argument ExecuteSQL with no normalizer, so
        /// database errors propagate unchanged.
        /// </summary>
        public int ExecuteSQL(string sql)
        {
            return ExecuteSQL(sql, null, null);
        }

        public int ExecuteSQL(string cmdText, InnovatorDBCommandParameterCollection cmdParameterCollection)
        {
            return ExecuteSQL(cmdText, cmdParameterCollection, null);
        }

        /// <summary>
        /// Only InnovatorDatabaseException is intercepted, including one from CreateCommand; a
        /// normalizer may replace it with another exception, otherwise the original is rethrown
        /// with its stack trace.
        /// </summary>
        internal int ExecuteSQL(string sql, InnovatorDBCommandParameterCollection cmdParams, IExceptionNormalizer normalizer)
        {
            try
            {
                InnovatorDBCommand cmd = CreateCommand(sql, cmdParams);
                return ExecuteSQL(cmd);
            }
            catch (InnovatorDatabaseException e)
            {
                Exception normalizedException;
                if (normalizer != null && normalizer.TryGetValidException(e, out normalizedException))
                {
                    throw normalizedException;
                }
                throw;
            }

        }

        /// <summary>
        /// Uses a new empty collection rather than null.
        /// </summary>
        internal InnovatorDBCommand CreateCommand(string cmdText)
        {
            return CreateCommand(cmdText, new InnovatorDBCommandParameterCollection());
        }

        internal InnovatorDBCommand CreateCommand(string cmdText, InnovatorDBCommandParameter cmdParam)
        {
            InnovatorDBCommandParameterCollection cmdParamCollection = new InnovatorDBCommandParameterCollection();
            cmdParamCollection.Add(cmdParam);

            return CreateCommand(cmdText, cmdParamCollection);
        }

        internal InnovatorDBCommand CreateCommand(string cmdText, InnovatorDBCommandParameterCollection cmdParams)
        {
            return CreateCommand(cmdText, CommandType.Text, cmdParams);
        }

        /// <summary>
        /// Quotes the name with the engine's QuoteName.
        /// </summary>
        public virtual string GetTableName(string name)
        {
            return QuoteName(name);
        }

        internal virtual string sqlCast(string data, InnovatorDataType innovatorType)
        {
            return sqlCast(data, innovatorType, null, null, null);
        }

        /// <summary>
        /// No owner prefix by default; derived engines may return one.
        /// </summary>
        public virtual string GetDBObjectOwnerPrefix()
        {
            return string.Empty;
        }

        internal virtual string GetSQLType(InnovatorDataType dataType)
        {
            return GetSQLType(dataType, null, null, null);
        }

        /// <summary>
        /// These switches last until another switch; only the ExecuteAs helpers restore the prior
        /// interactor afterwards.
        /// </summary>
        internal void SwitchActiveInteractorToPrivileged()
        {
            ActiveInteractor = _privilegedInteractor;
        }

        internal void SwitchActiveInteractorToRegularInSeparateConnectionPool()
        {
            ActiveInteractor = _regularInSeparateConnectionPoolInteractor;
        }

        /// <summary>
        /// Used by the finally blocks of the ExecuteAs helpers to put back the interactor that was
        /// active before the call.
        /// </summary>
        private void SwitchActiveInteractorToSpecifiedIterator(InnovatorDatabaseInteractor interactor)
        {
            ActiveInteractor = interactor;
        }

        /// <summary>
        /// The prior interactor is saved and restored in finally, so nested calls unwind correctly
        /// and the switch is undone even if the action throws.
        /// </summary>
        internal virtual void ExecuteAsPrivilegedUser(Action action)
        {
            InnovatorDatabaseInteractor initialInteractor = ActiveInteractor;

            try
            {
                SwitchActiveInteractorToPrivileged();
                // Checked after the switch, so it inspects the privileged interactor: a trusted
                // connection with an identity name runs the action under that Windows identity.
                if (IsNeededImpersonatedConnection())
                    ProcessActionAsImpersonated(action);
                else
                    ProcessAction(action);
            }
            finally
            {
                SwitchActiveInteractorToSpecifiedIterator(initialInteractor);
            }
        }

        /// <summary>
        /// Like ExecuteAsPrivilegedUser, but on the separate pool interactor and never
        /// impersonated.
        /// </summary>
        internal void ExecuteAsRegularInSeparateConnectionPool(Action action)
        {
            InnovatorDatabaseInteractor initialInteractor = ActiveInteractor;

            try
            {
                SwitchActiveInteractorToRegularInSeparateConnectionPool();
                ProcessAction(action);
            }
            finally
            {
                SwitchActiveInteractorToSpecifiedIterator(initialInteractor);
            }
        }

        /// <summary>
        /// Runs ProcessAction under the token of a WindowsIdentity built from the active
        /// interactor's identity name; the identity is disposed when the action ends.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private void ProcessActionAsImpersonated(Action action)
        {
            System.Security.Principal.WindowsIdentity identity = null;
            var enabler = new ImpersonationPrivilegeEnabler();
            // The privilege is turned off again however the action ends, also when constructing
            // the identity throws.
            enabler.EnablePrivilegeForImpersonation();
            try
            {
                using (identity = new System.Security.Principal.WindowsIdentity(ActiveInteractor.ImpersonateWindowsIdentity))
                {
                    System.Security.Principal.WindowsIdentity.RunImpersonated(identity.AccessToken, () => ProcessAction(action));
                }
            }
            finally
            {
                enabler.DisablePrivilegeForImpersonation();
            }
        }

        /// <summary>
        /// Each action gets its own connection and transaction: any exception, including one from
        /// CommitTransaction, triggers RollbackTransaction and is rethrown, and the connection is
        /// closed in every case.
        /// </summary>
        private void ProcessAction(Action action)
        {
            try
            {
                OpenConnection();
                BeginTransaction();

                action();

                CommitTransaction();
            }
            catch
            {
                RollbackTransaction();
                throw;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Both a trusted connection and a non-empty identity name are needed; either one alone
        /// falls back to a plain ProcessAction.
        /// </summary>
        private bool IsNeededImpersonatedConnection()
        {
            return ActiveInteractor.IsTrustedConnection && !string.IsNullOrEmpty(ActiveInteractor.ImpersonateWindowsIdentity);
        }

        /// <summary>
        /// Returns false for null, empty or text starting with "SELECT " in any letter case; on any
        /// false result both ref strings stay unchanged. Otherwise each comma-separated item is
        /// checked and, on success, idsList is rejoined and the select text is built.
        /// </summary>
        public bool IsIdListStandard(ref string idsList, string dbCmdParameterName, ref string selectWithParameterName)
        {
            if (string.IsNullOrEmpty(idsList) || idsList.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase))
                return false;

            // Items are not trimmed, so "a, b" yields " b" as the second item.
            IList<string> listOfItems = idsList.Split(',');
            // The list itself is passed to the check and joined back below, so any change the
            // check makes to its items reaches idsList.
            if (!GuidModuleInternal.IsIdListStandard(listOfItems))
                return false;

            // setting real actual 'canonicalized' ids string
            idsList = string.Join(",", listOfItems);
            selectWithParameterName = GetSelectWithParam(dbCmdParameterName);

            return true;
        }

        /// <summary>
        /// Unlike the instance overload, this always sets selectWithParameterName, even when the
        /// list check fails.
        /// </summary>
        internal static bool IsIdListStandard(IList<string> idsList, string dbCmdParameterName, ref string selectWithParameterName)
        {
            selectWithParameterName = GetSelectWithParam(dbCmdParameterName);
            return GuidModuleInternal.IsIdListStandard(idsList);
        }

        private static string GetSelectWithParam(string dbCmdParameterName)
        {
            // For "@ids" this gives "SELECT [ID] " plus CRLF plus "FROM
            // [innovator].[GenerateTableOfIDs]( @ids ) "; the name goes in as given.
            return string.Format("SELECT [ID] {0}FROM   [innovator].[{1}]( {2} ) ", "\r\n", "GenerateTableOfIDs", dbCmdParameterName);
        }

        public string GetUniqueParameterName(string tableName, string propName, InnovatorDBCommandParameterCollection dbParameters)
        {
            if (dbParameters == null)
                return GetValidParamName("@" + tableName + "_" + propName);

            return dbParameters.GetUniqueParamName(tableName, propName);
        }

        [global::Veracode.Attributes.SqlQueryCleanserAttribute("Validates parameter name. Throws exception if parameter name is not valid.")]
        internal static string GetValidParamName(string paramName)
        {
            if (paramName == null)
                return null;

            if (paramName.Length == 0)
                return string.Empty;

            if (System.Text.RegularExpressions.Regex.IsMatch(paramName, "^@[^\\s;()]+$"))
                return new string(paramName.ToCharArray());

            throw new InvalidOperationException("Provided value \"" + paramName + "\" is not valid parameter name.");
        }

        internal virtual string LimitSelectRows(string sql2Limit, int maxRecords, InnovatorDBCommandParameterCollection dbParams)
        {
            string paramMaxRecords = GetUniqueParameterName("PageSize", "page_size", dbParams);

            dbParams.Add(paramMaxRecords, InnovatorDataType.integer_, maxRecords);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, @"SET ROWCOUNT {0}{1}{2}{1} SET ROWCOUNT 0", paramMaxRecords, "\r\n", sql2Limit);
        }

        #region Dispose

        private bool _disposed = false;

        /// <summary>
        /// Each interactor is disposed and nulled once; _disposed makes later calls do nothing, and
        /// a false disposing only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_privilegedInteractor != null)
                    {
                        _privilegedInteractor.Dispose();
                        _privilegedInteractor = null;
                    }
                    if (_regularInteractor != null)
                    {
                        _regularInteractor.Dispose();
                        _regularInteractor = null;
                    }
                    if (_regularInSeparateConnectionPoolInteractor != null)
                    {
                        _regularInSeparateConnectionPoolInteractor.Dispose();
                        _regularInSeparateConnectionPoolInteractor = null;
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Disposes the interactors through Dispose(true); calling it again does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #endregion  
    }
}
