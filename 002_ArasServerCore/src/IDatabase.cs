using System.Data;

namespace Aras.Server.Core
{
    /// <summary>
    /// The database of the current request, with its connections and schema helpers.
    /// </summary>
    internal interface IDatabase
    {
        /// <summary>
        /// Check if database have is_federated feild in property table
        /// </summary>
        /// <remarks>
        /// Obsolete since 14.0. Temp workaround for Property extension. Will be removed in 15.0 (next major version)
        /// </remarks>
        bool IsFederatedPropertyExists { get; }
        bool IsDiscoverablePropertyExists { get; }
        bool IsSortDirectionPropertyExists { get; }
        bool ItemBehaviorXPropertyExists { get; }
        bool IsShowItemKeyedNamesPropertyExists { get; }
        string Id { get; }
        string DatabaseName { get; }
        string DatabaseConnectType { get; set; }
        Dictionary<InnovatorDatabase, int> ActiveDatabases { get; set; }
        InnovatorDatabase InnDatabase { get; set; }

        /// <summary>
        /// Initializes the database.
        /// </summary>
        /// <param name="dbName">Name of the database to initialize.</param>
        /// <param name="isolationLevel"> The transaction locking behavior for
        /// the connection. </param>
        /// <exception cref="InnovatorServerException">Thrown when an error with the message
        /// occurs while trying to access the database.</exception>
        void InitGlobalDBVariables(string dbName, IsolationLevel isolationLevel);

        /// <summary>
        /// Initializes the database named by the request of the context.
        /// </summary>
        void InitDataBase(IInnovatorContext context);

        /// <summary>
        /// Get current database.
        /// </summary>
        InnovatorDatabase GetDatabase();
        InnovatorDatabase GetDatabase(int flag);
        InnovatorDatabase GetDatabaseOrThrowException(DatabaseGetType type);

        /// <summary>
        /// This is safe to call before initialization, because ActiveDatabases is null then.
        /// </summary>
        void CloseDBConnections();
        void Dispose();
        string GenerateTableName(string itemTypeName);

        /// <summary>
        ///     Rebuilds existent unique constraint on the table.
        /// </summary>
        /// <param name="itemType">The type of the item to rebuild unique constraint for.</param>
        void RebuildUniqueConstraintOnTable(ItemTypeInfo itemType);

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
        void AddToUniqueConstraint(string itemTypeId, string tableName, string propertyId, string columnName);

        /// <summary>
        /// Remove column from unique constraint
        /// </summary>
        /// <param name="itemTypeId">ID for item_type
        /// </param>
        /// <param name="tableName">Name of unique constraint table
        /// </param>
        /// <param name="propertyId">ID for property that will be excluded from unique constraint
        /// </param>
        void RemoveFromUniqueConstraint(string itemTypeId, string tableName, string propertyId);

        /// <summary>
        /// Drop unique constraint named in uConstrName for tableName
        /// </summary>
        /// <param name="tableName">Name of unique constraint table
        /// </param>
        void DropUniqueConstraint(string tableName);
    }
}
