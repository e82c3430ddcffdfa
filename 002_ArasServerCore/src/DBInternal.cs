using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ConfigSections;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Aras.Server.Core
{
  internal class DBInternal : IDatabase, IDisposable
  {
    private readonly IInnovatorServerConfig _serverConfig;
    private readonly IFrameworkLicense _frameworkLicense;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private bool? _isFederatedPropertyExists = null;
    private const string SqlForIsFederatedPropertyExists = "SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'PROPERTY' AND [COLUMN_NAME] = 'IS_FEDERATED'";
    private bool? _isDiscoverablePropertyExists = null;
    private const string SqlForIsDiscoverablePropertyExists = "SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'PROPERTY' AND [COLUMN_NAME] = 'IS_DISCOVERABLE'";
    private bool? _isSortDirectionPropertyExists = null;
    private const string SqlForIsSortDirectionPropertyExists = "SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'PROPERTY' AND [COLUMN_NAME] = 'SORT_DIRECTION'";
    private bool? _itemBehaviorXPropertyExists = null;
    private const string SqlForItemBehaviorXPropertyExists = "SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'XPROPERTYDEFINITION' AND [COLUMN_NAME] = 'ITEM_BEHAVIOR'";
    private bool? _isShowItemKeyedNamesPropertyExists = null;
    private const string SqlForIsShowItemKeyedNamesPropertyExists = "SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'HISTORY_TEMPLATE' AND [COLUMN_NAME] = 'SHOW_ITEM_KEYED_NAMES'";
    private IsolationLevel _isolationLevel = IsolationLevel.Unspecified;

    public DBInternal(IInnovatorServerConfig serverConfig, IFrameworkLicense frameworkLicense, ILogger<DBInternal> logger)
    {
      _serverConfig = serverConfig;
      _frameworkLicense = frameworkLicense;
      _logger = logger;
    }

    /// <summary>
    /// Check if database have is_federated feild in property table
    /// </summary>
    /// <remarks>
    /// Obsolete since 14.0. Temp workaround for Property extension. Will be removed in 15.0 (next major version)
    /// </remarks>
    [Obsolete("Obsolete since 14.0. Temp workaround for Property extension. Will be removed in 15.0 (next major version, issue I-032444)")]
    public bool IsFederatedPropertyExists
    {
      get
      {
        if (_isFederatedPropertyExists.HasValue)
          return _isFederatedPropertyExists.Value;

        var res = InnDatabase.ExecuteSelectCommand(SqlForIsFederatedPropertyExists);
        _isFederatedPropertyExists = !res.Eof;
        return _isFederatedPropertyExists.Value;
      }
    }

    /// <summary>
    /// Check if database have is_discoverable field in property table (older schemas lack it)
    /// </summary>
    public bool IsDiscoverablePropertyExists => _isDiscoverablePropertyExists ??= !InnDatabase.ExecuteSelectCommand(SqlForIsDiscoverablePropertyExists).Eof;

    /// <summary>
    /// Check if database have sort_direction field in property table (older schemas lack it)
    /// </summary>
    public bool IsSortDirectionPropertyExists => _isSortDirectionPropertyExists ??= !InnDatabase.ExecuteSelectCommand(SqlForIsSortDirectionPropertyExists).Eof;

    /// <summary>
    /// Check if database have item_behavior field in xPropertyDefinition table (older schemas lack it)
    /// </summary>
    public bool ItemBehaviorXPropertyExists => _itemBehaviorXPropertyExists ??= !InnDatabase.ExecuteSelectCommand(SqlForItemBehaviorXPropertyExists).Eof;

    /// <summary>
    /// Check if database have show_item_keyed_names field in history_template table (older schemas lack it)
    /// </summary>
    public bool IsShowItemKeyedNamesPropertyExists => _isShowItemKeyedNamesPropertyExists ??= !InnDatabase.ExecuteSelectCommand(SqlForIsShowItemKeyedNamesPropertyExists).Eof;

    #region [Properties]

    public string DatabaseName { get; private set; }
    public string Id => DatabaseName;
    public string DatabaseConnectType { get; set; }
    public Dictionary<InnovatorDatabase, int> ActiveDatabases { get; set; }
    public InnovatorDatabase InnDatabase { get; set; }
    #endregion

    /// <summary>
    /// Initializes the database for the given method execution context.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <exception cref="InnovatorServerException">Thrown when an error with the message
    /// occurs while trying to access the database.</exception>
    public void InitDataBase(IInnovatorContext context)
    {
      InitDatabaseInternal(context, DatabaseGetType.ActivateAndOpen);
    }

    internal void InitDatabaseInternal(IInnovatorContext context, DatabaseGetType type)
    {
      var dbName = context.TokenValidationInfo?.Database ?? context.GetDecodedHeader("DATABASE");
      if (string.IsNullOrEmpty(dbName))
      {
        throw new InnovatorServerException("Database name is not provided");
      }

      _logger.LogTrace("InitGlobalDBVariables in {databaseName} database", dbName);

      // A missing, unparsable or unsupported header resets the level to Unspecified, so a level
      // forced by an earlier request on this instance is not carried over.
      TryGetForcedIsolationLevel(context, out _isolationLevel);

      try
      {
        InitGlobalDBVariablesOrThrowException(dbName, _isolationLevel, type);
      }
      catch (Exception exception)
      {
        throw new InnovatorServerException("The Database is not available:" + exception.Message, exception);
      }

      // Set DatabaseName to SessionState, it needed for closing connections when session was expired.
      if (!string.Equals(context.Session["DatabaseName"] as string, DatabaseName, StringComparison.Ordinal))
      {
        context.Session["DatabaseName"] = DatabaseName;
      }
    }

    /// <summary>
    /// Initializes the database.
    /// </summary>
    /// <param name="dbName">Name of the database to initialize.</param>
    /// <param name="isolationLevel"> The transaction locking behavior for
    /// the connection. </param>
    /// <exception cref="InnovatorServerException">Thrown when an error with the message
    /// occurs while trying to access the database.</exception>
    public void InitGlobalDBVariables(string dbName, IsolationLevel isolationLevel)
    {
      InitGlobalDBVariablesOrThrowException(dbName, isolationLevel, DatabaseGetType.ActivateAndOpen);
    }

    private void InitGlobalDBVariablesOrThrowException(string dbName, IsolationLevel isolationLevel, DatabaseGetType type)
    {
      // Connections opened for the previous database are closed and the list restarts, so
      // InnDatabase and ActiveDatabases always refer to dbName.
      CloseDBConnections();
      ActiveDatabases = new Dictionary<InnovatorDatabase, int>();
      DatabaseName = dbName;
      _isolationLevel = isolationLevel;
      InnDatabase = GetDatabaseOrThrowException(type, isolationLevel);
    }

    /// <summary>
    /// Get current database.
    /// </summary>
    public InnovatorDatabase GetDatabase()
    {
      return GetDatabaseOrThrowException(DatabaseGetType.ActivateAndOpen);
    }

    public InnovatorDatabase GetDatabase(int flag)
    {
      // Bit 1 asks for an open connection and bit 2 asks to register the database as active. 3
      // gives ActivateAndOpen, 1 gives OpenConnection, 2 gives ActivateDatabase, and 0 gives None,
      // which still opens a connection.
      var queryDatabaseType = (flag & 1) != 0;
      var connectDatabase = (flag & 2) != 0;

      try
      {
        var type = DatabaseGetType.None;
        if (queryDatabaseType & connectDatabase)
        {
          type = DatabaseGetType.ActivateAndOpen;
        }
        else if (queryDatabaseType)
        {
          type = DatabaseGetType.OpenConnection;
        }
        else if (connectDatabase)
        {
          type = DatabaseGetType.ActivateDatabase;
        }
        return GetDatabaseOrThrowException(type);
      }
      catch (Exception)
      {
        return null;
      }
    }

    public InnovatorDatabase GetDatabaseOrThrowException(DatabaseGetType type)
    {
      return GetDatabaseOrThrowException(type, _isolationLevel);
    }

    private InnovatorDatabase GetDatabaseOrThrowException(DatabaseGetType type, IsolationLevel isolationLevel)
    {
      // We may get here when switching between different databases in one session, so that we should validate the license.
      _frameworkLicense.Validate();

      var dbInfo = _serverConfig.GetDbConnectionConfig(DatabaseName);
      if (dbInfo == null)
      {
        throw new InnovatorServerException("Database configuration was not found for '" + DatabaseName + "'");
      }

      bool addedToActiveDatabaseList = false;

      InnovatorSQLServerDatabase newInnovatorDb = null;
      try
      {
        newInnovatorDb = new InnovatorSQLServerDatabase(dbInfo, Microsoft.Data.SqlClient.ApplicationIntent.ReadWrite, _logger);
        // Any other level leaves the connection's own default in place.
        if (IsSupportedIsolationLevel(isolationLevel))
        {
          newInnovatorDb.IsolationLevel = isolationLevel;
        }

        // The default is "3900". An unparsable configured value leaves the command timeout at the
        // connection's default.
        if (int.TryParse((string)_serverConfig.GetOperatingParameter("CommandTimeout", "3900"), out int commandTimeout))
        {
          newInnovatorDb.CommandTimeout = commandTimeout;
        }

        if (type == DatabaseGetType.ActivateAndOpen || type == DatabaseGetType.None)
        {
          newInnovatorDb.OpenConnection();
        }

        if (type == DatabaseGetType.ActivateAndOpen || type == DatabaseGetType.ActivateDatabase)
        {
          // The value is the insertion position, so the first active database gets 0 and the next
          // gets 1.
          ActiveDatabases.Add(newInnovatorDb, ActiveDatabases.Count);
          addedToActiveDatabaseList = true;
        }
      }
      catch (Exception)
      {
        if (newInnovatorDb != null)
        {
          newInnovatorDb.Dispose();

          if (addedToActiveDatabaseList)
          {
            _ = ActiveDatabases.Remove(newInnovatorDb);
          }
        }
        throw;
      }

      return newInnovatorDb;
    }

    /// <summary>
    /// Only ReadCommitted and Snapshot are ever applied. Both the header and explicit callers are
    /// filtered through this method.
    /// </summary>
    private static bool IsSupportedIsolationLevel(IsolationLevel level)
    {
      return level == IsolationLevel.ReadCommitted || level == IsolationLevel.Snapshot;
    }

    /// <summary>
    /// The header is parsed by enum name, ignoring case. For example "snapshot" gives Snapshot,
    /// while "Serializable" is rejected and gives Unspecified.
    /// </summary>
    internal static bool TryGetForcedIsolationLevel(
      IInnovatorContext innovatorContext,
      out IsolationLevel isolationLevel)
    {
      var header = (string)innovatorContext.Request.Headers["Aras-Set-Isolation-Level"];

      if (string.IsNullOrEmpty(header) ||
        !Enum.TryParse(header, ignoreCase: true, out isolationLevel) ||
        !IsSupportedIsolationLevel(isolationLevel))
      {
        isolationLevel = IsolationLevel.Unspecified;
        return false;
      }

      return true;
    }

    /// <summary>
    /// This is safe to call before initialization, because ActiveDatabases is null then.
    /// </summary>
    public void CloseDBConnections()
    {
      if (ActiveDatabases != null)
      {
        foreach (var loopDatabase in ActiveDatabases.Keys)
        {
          // Only connections that are not already closed are closed. The list is emptied either
          // way.
          if (loopDatabase.ConnectionState != ConnectionState.Closed)
            loopDatabase.CloseConnection();
        }
        ActiveDatabases.Clear();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
        CloseDBConnections();
    }

    public string GenerateTableName(string itemTypeName)
    {
      // For example "Part BOM" becomes "PART_BOM".
      return itemTypeName.Replace(" ", "_").ToUpper(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Bracket-quotes a SQL identifier. Any ']' is doubled, so "a]b" becomes "[a]]b]".
    /// </summary>
    private static string QuoteNameExperimental(string sqlName)
    {
      return "[" + sqlName.Replace("]", "]]") + "]";
    }

    /// <summary>
    ///     Rebuilds existent unique constraint on the table.
    /// </summary>
    /// <param name="itemTypeId">The ID of the ItemType to rebuild unique constraint for.</param>
    /// <param name="tableName">The name of the table to rebuild unique constraint on.</param>
    /// <param name="propertyToExcludeId">The ID of the property to exclude from the resulting unique constraint.</param>
    /// <param name="additionalColumns">The additional comma-separated columns to add to the resulting unique constraint.</param>
    private void RebuildUniqueConstraintOnTable(
      string itemTypeId,
      string tableName,
      string propertyToExcludeId,
      string additionalColumns)
    {
      if (itemTypeId == null)
      {
        throw new ArgumentNullException(nameof(itemTypeId));
      }

      if (tableName == null)
      {
        throw new ArgumentNullException(nameof(tableName));
      }

      // A null column list is treated as an empty one, so the constraint is built from keyed
      // properties only.
      if (additionalColumns == null)
      {
        additionalColumns = string.Empty;
      }

      // A table that does not exist is skipped without error.
      if (!InnDatabase.TableExists(tableName))
      {
        return;
      }

      // The lookup uses the raw table name, before GetTableName maps it to the name used in the
      // SQL.
      var existentUniqueConstrName = InnDatabase.GetExistentUConstrName(tableName);
      tableName = InnDatabase.GetTableName(tableName);
      // The old constraint is dropped before the new one is built. If no columns remain
      // afterwards, the table is left with no unique constraint.
      if (!string.IsNullOrEmpty(existentUniqueConstrName))
      {
        existentUniqueConstrName = InnDatabase.QuoteName(existentUniqueConstrName);
        InnDatabase.ExecuteSQL("ALTER TABLE " + tableName + " DROP CONSTRAINT " + existentUniqueConstrName);
      }

      // The query selects keyed properties of the ItemType, leaving out foreign and federated
      // properties and the optional excluded property.
#pragma warning disable CS0618
      var query = "SELECT [NAME] FROM " + InnDatabase.GetTableName("PROPERTY") +
         " WHERE [SOURCE_ID]=@id AND [IS_KEYED]=@is_keyed " +
        (string.IsNullOrEmpty(propertyToExcludeId) ? string.Empty : "AND [ID]<>@prop_id ") +
         "AND data_type<>@dt1" +
        (IsFederatedPropertyExists ? " AND is_federated<>@is_federated" : string.Empty);
#pragma warning restore CS0618
      var cmdParams = new InnovatorDBCommandParameterCollection
      {
        { "@id", InnovatorDataType.item_, itemTypeId },
        { "@is_keyed", InnovatorDataType.boolean_, "1" },
        { "@dt1", InnovatorDataType.string_, "foreign" },
        { "@is_federated", InnovatorDataType.boolean_, "1" }
      };
      if (!string.IsNullOrEmpty(propertyToExcludeId))
      {
        cmdParams.Add("@prop_id", InnovatorDataType.item_, propertyToExcludeId);
      }

      var dataSet = InnDatabase.ExecuteSelectCommand(query, cmdParams);
      // Extra columns come first, then the keyed property names. For example "[a]" plus keyed x
      // and y gives "[a],[x],[y]".
      var columns = new System.Text.StringBuilder(additionalColumns.Trim());
      while (!dataSet.Eof)
      {
        if (columns.Length > 0)
        {
          columns.Append(',');
        }

        var itemKeyedName = QuoteNameExperimental(dataSet.GetValue<string>("name"));
        columns.Append(itemKeyedName);

        dataSet.MoveNext();
      }

      query = columns.ToString();
      if (query.Length > 0)
      {
        existentUniqueConstrName = InnDatabase.GetNewUConstrName();
        existentUniqueConstrName = InnDatabase.QuoteName(existentUniqueConstrName);
        var sqlQuery = "SELECT [IS_VERSIONABLE] FROM " + InnDatabase.GetTableName("ITEMTYPE") +
           "WHERE [ID]=@id";

        cmdParams.Clear();
        cmdParams.Add("@id", InnovatorDataType.item_, itemTypeId);
        dataSet = InnDatabase.ExecuteSelectCommand(sqlQuery, cmdParams);

        // Versionable ItemTypes also add [aras:uniqueness_helper] to the constraint.
        var versionable = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(dataSet["is_versionable"]);
        InnDatabase.ExecuteSQL(string.Format(
          CultureInfo.InvariantCulture,
          "ALTER TABLE {0} ADD CONSTRAINT {1} UNIQUE({2}{3})",
          tableName,
          existentUniqueConstrName,
          query,
          versionable ? ", [aras:uniqueness_helper]" : string.Empty));
      }
    }

    /// <summary>
    ///     Rebuilds existent unique constraint on the table.
    /// </summary>
    /// <param name="itemType">The type of the item to rebuild unique constraint for.</param>
    public void RebuildUniqueConstraintOnTable(ItemTypeInfo itemType)
    {
      if (itemType == null)
      {
        throw new ArgumentNullException(nameof(itemType));
      }

      RebuildUniqueConstraintOnTable(itemType.Id, itemType.InstanceData, string.Empty, string.Empty);
    }

    /// <summary>
    /// Add new column to unique constraint
    /// </summary>
    /// <param name="itemTypeId">ID for item_type
    /// </param>
    /// <param name="propertyId">ID for property that will be excluded from unique constraint
    /// </param>
    /// <param name="tableName">Name of unique constraint table
    /// </param>
    /// <param name="columnName">New column
    /// </param>
    public void AddToUniqueConstraint(string itemTypeId, string tableName, string propertyId, string columnName)
    {
      RebuildUniqueConstraintOnTable(
        itemTypeId,
        tableName,
        propertyId,
        columnName);
    }

    /// <summary>
    /// Remove column from unique constraint
    /// </summary>
    /// <param name="itemTypeId">ID for item_type
    /// </param>
    /// <param name="tableName">Name of unique constraint table
    /// </param>
    /// <param name="propertyId">ID for property that will be excluded from unique constraint
    /// </param>
    public void RemoveFromUniqueConstraint(string itemTypeId, string tableName, string propertyId)
    {
      RebuildUniqueConstraintOnTable(
        itemTypeId,
        tableName,
        propertyId,
        string.Empty);
    }

    /// <summary>
    /// Drop unique constraint named in uConstrName for tableName
    /// </summary>
    /// <param name="tableName">Name of unique constraint table
    /// </param>
    public void DropUniqueConstraint(string tableName)
    {
      if (tableName == null)
      {
        throw new ArgumentNullException(nameof(tableName));
      }

      if (!InnDatabase.TableExists(tableName))
      {
        return;
      }

      var existentUniqueConstrName = InnDatabase.GetExistentUConstrName(tableName);
      tableName = InnDatabase.GetTableName(tableName);
      if (!string.IsNullOrEmpty(existentUniqueConstrName))
      {
        existentUniqueConstrName = InnDatabase.QuoteName(existentUniqueConstrName);
        InnDatabase.ExecuteSQL("ALTER TABLE " + tableName + " DROP CONSTRAINT " + existentUniqueConstrName);
      }
    }

    /// <summary>
    /// Brackets each LIKE wildcard so it matches literally. For example "a_b%" becomes "a[_]b[%]".
    /// </summary>
    internal static string EscapeLikeParameter(string str)
    {
      return str.Replace("[", "[[]")
                .Replace("_", "[_]")
                .Replace("%", "[%]");
    }
  }
}
