/*
 * Manages the SQL Server schema behind xProperties. Each xProperty is a value column plus
 * companion columns named "{name}${suffix}" in a values table under XPropertiesTableSchema, and
 * its $IS_DEFINED column is also copied into the paired class flatten-matrix table. Adding a
 * property picks a values table with room, or creates one, then adds the columns, an optional
 * index and the required-check constraint, and rebuilds that table's secured function. Deleting
 * runs the same steps in reverse order: constraint, index, columns and user-defined type, then one
 * secured-function rebuild per distinct table. Bit 1 of "$FLAGS" means "required", and the check
 * constraint enforces it against the value column.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal partial class XProperties : IXProperties
    {
        /// <summary>
        /// Sets or clears the required bit in "{name}$FLAGS" on every row of the storage table
        /// whose $IS_DEFINED is above zero; rows where the property isn't defined are left alone.
        /// </summary>
        private void UpdateIsRequiredFlagInDb(string storageTable, string xPropertyName, bool isRequired)
        {
            // "|" sets bit 1 and "&~" clears it. For example, flags 2 made required gives 2|1 = 3,
            // and flags 3 made optional gives 3 &~ 1 = 2.
            string flagOperator = isRequired ? "|" : "&~";
            string xIsDefinedColumn = string.Format(CultureInfo.InvariantCulture, "{0}$IS_DEFINED", xPropertyName);
            string xFlagsColumn = string.Format(CultureInfo.InvariantCulture, "{0}$FLAGS", xPropertyName);

            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@bitmask", InnovatorDataType.integer_, 1);

            // A result of 0 is written as NULL rather than 0, which matches the "TINYINT SPARSE
            // NULL" definition given to tinyint companion columns. For example, flags 1 made
            // optional gives 1 &~ 1 = 0, so NULL is stored. A NULL flag is treated as 0 before the
            // operator is applied.
            var sql = "UPDATE {0}.{1} " +
                          " SET {2} = CASE WHEN ISNULL({2}, 0) {4} @bitmask = 0 THEN NULL ELSE ISNULL({2}, 0) {4} @bitmask END " +
                          "WHERE {3} > 0";
            sql = string.Format(
                CultureInfo.InvariantCulture,
                sql,
                _database.InnDatabase.QuoteName(XPropertiesTableSchema),
                _database.InnDatabase.GetTableName(storageTable),
                _database.InnDatabase.QuoteName(xFlagsColumn),
                _database.InnDatabase.QuoteName(xIsDefinedColumn),
                flagOperator);

            _database.InnDatabase.ExecuteSQL(sql, parameters);
        }

        private void UpdateIsRequiredFlagForClassInDb(string storageTable, string classId, string xPropertyName, bool isRequired)
        {
            string flagOperator = isRequired ? "|" : "&~";
            string xIsDefinedColumn = string.Format(CultureInfo.InvariantCulture, "{0}$IS_DEFINED", xPropertyName);
            string xFlagsColumn = string.Format(CultureInfo.InvariantCulture, "{0}$FLAGS", xPropertyName);

            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@bitmask", InnovatorDataType.integer_, 1);
            parameters.Add("@classId", InnovatorDataType.string_, classId);

            var sql = "UPDATE {0}.{1} " +
                          " SET {2} = CASE WHEN ISNULL({2}, 0) {4} @bitmask = 0 THEN NULL ELSE ISNULL({2}, 0) {4} @bitmask END " +
                          "FROM {0}.{1} pv " +
                            "JOIN XCLASSIFIABLEITEM_XCLASS ic ON ic.source_id = pv.item_id AND ic.related_id = @classId " +
                          "WHERE {3} > 0";
            sql = string.Format(
                CultureInfo.InvariantCulture,
                sql,
                _database.InnDatabase.QuoteName(XPropertiesTableSchema),
                _database.InnDatabase.GetTableName(storageTable),
                _database.InnDatabase.QuoteName(xFlagsColumn),
                _database.InnDatabase.QuoteName(xIsDefinedColumn),
                flagOperator);

            _database.InnDatabase.ExecuteSQL(sql, parameters);
        }

        /// <summary>
        /// Adds a check constraint named "CC_{name}_REQUIRED": a row passes when bit 1 of $FLAGS is
        /// off or the value is non-null. A NULL $FLAGS makes the test unknown, and SQL Server lets
        /// unknown pass a CHECK, so rows without flags are never rejected. The $FLAGS column must
        /// already exist, so this runs after the companion columns are added.
        /// </summary>
        private void CreateConstraintForXPropertyValueColumn(string propertyName, string tableName)
        {
            // The lookup is by constraint name only, across sys.check_constraints, so any existing
            // constraint with that name stops a second one from being added.
            string existConstraintWithRequiredRule = GetExistCheckConstraintName(propertyName);
            // Placeholders {3} and {4} are filled with the quoted $FLAGS column and value column
            // by the Format call below.
            const string constraintRule = "CHECK({3} & 1 != 1 OR {4} IS NOT NULL)";
            if (string.IsNullOrEmpty(existConstraintWithRequiredRule))
            {
                string sql = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0}.{1} ADD CONSTRAINT {2} " + constraintRule,
                    _database.InnDatabase.QuoteName(XPropertiesTableSchema),
                    _database.InnDatabase.GetTableName(tableName),
                    _database.InnDatabase.QuoteName($"CC_{propertyName}_REQUIRED"),
                    _database.InnDatabase.QuoteName($"{propertyName}$FLAGS"),
                    _database.InnDatabase.QuoteName(propertyName));
                _database.InnDatabase.ExecuteSQL(sql);
            }
        }

        /// <summary>
        /// Does nothing when no constraint named "CC_{name}_REQUIRED" is found. Otherwise it drops
        /// the constraint under the name the lookup returned.
        /// </summary>
        private void DropConstraintForXPropertyValueColumn(string propertyName, string tableName)
        {
            string existConstraintWithRequiredRule = GetExistCheckConstraintName(propertyName);
            if (string.IsNullOrEmpty(existConstraintWithRequiredRule))
            {
                return;
            }

            string sql = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0}.{1} DROP CONSTRAINT {2}",
                _database.InnDatabase.QuoteName(XPropertiesTableSchema),
                _database.InnDatabase.GetTableName(tableName),
                _database.InnDatabase.QuoteName(existConstraintWithRequiredRule));
            _database.InnDatabase.ExecuteSQL(sql);
        }

        /// <summary>
        /// Returns the name of the first matching check constraint, or an empty string when the
        /// query returns no rows; callers test the result with IsNullOrEmpty.
        /// </summary>
        private string GetExistCheckConstraintName(string propertyName)
        {
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@cc_propname_required", InnovatorDataType.string_, $"CC_{propertyName}_REQUIRED");
            IInnovatorDataSet result = _database.InnDatabase.ExecuteSelectCommand(@"SELECT name
FROM sys.Check_constraints
Where Name = @cc_propname_required", parameters);
            return !result.Eof ? result[0].ToString() : string.Empty;
        }

        /// <summary>
        /// Drops the index that GetExistentIndexName reports for the column, if any. It must run
        /// before the column is dropped, because the index keys on that column.
        /// </summary>
        private void DropIndex(string storageTable, string columnName)
        {
            string existedIndexName = _database.InnDatabase.GetExistentIndexName(storageTable, columnName);

            if (!string.IsNullOrEmpty(existedIndexName))
            {
                string sql = "DROP INDEX " +
                    _database.InnDatabase.GetTableName(XPropertiesTableSchema) + "." +
                    _database.InnDatabase.GetTableName(storageTable) + "." +
                    _database.InnDatabase.QuoteName(existedIndexName);

                _database.InnDatabase.ExecuteSQL(sql);
            }
        }

        /// <summary>
        /// Renames the value column, every companion column and the matrix table's $IS_DEFINED
        /// column from the old name to the new one. RenameXColumn skips columns that don't exist,
        /// so a partial set of columns is renamed without error.
        /// </summary>
        private void RenameXPropertyDefinitionColumns(PropertyInfo xPropertyColumnOld, XPropertyColumn xPropertyColumnNew)
        {
            RenameXColumn(xPropertyColumnOld.StorageTable, xPropertyColumnOld.Name, xPropertyColumnNew.Name);

            foreach (string xPropertyColumnAdditionalName in AdditionalXPropertyColumns)
            {
                RenameXColumn(xPropertyColumnOld.StorageTable, xPropertyColumnOld.Name + "$" + xPropertyColumnAdditionalName, xPropertyColumnNew.Name + "$" + xPropertyColumnAdditionalName);
            }

            string classFlattenMatrixName = GetClassXPropertyFlattenMatrixName(xPropertyColumnOld.StorageTable);
            RenameXColumn(classFlattenMatrixName, $"{xPropertyColumnOld.Name}$IS_DEFINED", $"{xPropertyColumnNew.Name}$IS_DEFINED");
        }

        private void RenameXColumn(string tableName, string oldColumnName, string newColumnName)
        {
            // A missing column is a silent no-op, unlike DropXColumn, which issues its ALTER
            // without checking.
            if (!_database.InnDatabase.TableColumnExists(XPropertiesTableSchema, tableName, oldColumnName))
            {
                return;
            }

            string sql = string.Format(
                    CultureInfo.InvariantCulture,
                    @"EXEC sp_rename '{0}.{1}.{2}', {3}, 'COLUMN'",
                    _database.InnDatabase.QuoteName(XPropertiesTableSchema),
                    _database.InnDatabase.GetTableName(tableName),
                    _database.InnDatabase.QuoteName(oldColumnName),
                    _database.InnDatabase.QuoteName(newColumnName));
            _database.InnDatabase.ExecuteSQL(sql, null);
        }

        /// <summary>
        /// The order below matters: the values table must exist before columns are added to it,
        /// every companion column must exist before the index (which keys and includes them), and
        /// $FLAGS must exist before the check constraint that reads it.
        /// </summary>
        public void AddXPropertyDefinitionColumns(XPropertyColumn xPropertyColumn, short maxCountOfXPropertiesInTable)
        {
            // Create user data type
            if (xPropertyColumn.InnovatorDataType == InnovatorDataType.list_)
            {
                // For list_ properties a user-defined type "DATA_TYPE_{Id}" is created from the
                // SQL type. DeleteXPropDefinitionColumns and UpdateXColumnsInDb drop it by the
                // same name.
                string columnDefinition = _database.InnDatabase.GetSQLType(xPropertyColumn.InnovatorDataType, null, xPropertyColumn.Precision, xPropertyColumn.Scale);
                _database.InnDatabase.CreateUserDefinedDataType("DATA_TYPE_" + xPropertyColumn.Id, columnDefinition, " NULL");
            }

            string xPropertyValueTableName = GetCurrentValuesTableWithCreateNewIfNeed(maxCountOfXPropertiesInTable);

            AddXColumn(xPropertyColumn, xPropertyValueTableName);
            foreach (string xPropertyColumnAdditional in AdditionalXPropertyColumns)
            {
                string columnName = string.Format(CultureInfo.InvariantCulture, "{0}${1}", xPropertyColumn.Name, xPropertyColumnAdditional);
                XPropertyColumn specificXPropertyColumn;
                // Each name in AdditionalXPropertyColumns must be PERMISSION_ID, IS_DEFINED or
                // FLAGS; any other name throws NotImplementedException after some columns have
                // already been added.
                switch (xPropertyColumnAdditional)
                {
                    case "PERMISSION_ID":
                        specificXPropertyColumn = new XPropertyColumn(columnName, InnovatorXPropertyDataType.item_);
                        break;
                    case "IS_DEFINED":
                        specificXPropertyColumn = new XPropertyColumn(columnName, InnovatorXPropertyDataType.tinyint_);
                        // IS_DEFINED goes into two tables: the class flatten matrix gets a copy
                        // here, and the values table gets one after the switch, like the other
                        // companion columns.
                        string classFlattenMatrixTableName = GetClassXPropertyFlattenMatrixName(xPropertyValueTableName);
                        AddXColumn(specificXPropertyColumn, classFlattenMatrixTableName);
                        break;
                    case "FLAGS":
                        specificXPropertyColumn = new XPropertyColumn(columnName, InnovatorXPropertyDataType.tinyint_);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                AddXColumn(specificXPropertyColumn, xPropertyValueTableName);
            }

            if (xPropertyColumn.IsIndexed)
            {
                AddIndexForXPropInDb(xPropertyColumn.Name, xPropertyValueTableName);
            }

            CreateConstraintForXPropertyValueColumn(xPropertyColumn.Name, xPropertyValueTableName);

            // The secured function of the table lists its xProperties, so it is made again with
            // the new one.
            RebuildSecuredFunction(xPropertyValueTableName);
        }

        /// <summary>
        /// Returns the first values table, in the order GetNamesOfXPropertyValueTables lists them,
        /// that holds fewer than the maximum number of xProperties. If none has room, it creates
        /// and fills a new table.
        /// </summary>
        internal virtual string GetCurrentValuesTableWithCreateNewIfNeed(short maxCountOfXPropertiesInTable)
        {
            string[] existedTableNames = GetNamesOfXPropertyValueTables();
            // The postfix is read from every name, including the base table, whose empty postfix
            // counts as 0.
            ushort maxPostfixUShort = GetMaxPostfixUShort(existedTableNames, XPropertyValuesTableBase);

            Dictionary<string, int> tableNamesWithCountOfColumns = GetCountOfColumnsPerXPropertyValuesTable();
            foreach (string existedTableName in existedTableNames)
            {
                // Each xProperty takes one value column plus one per additional suffix, after the
                // three fixed key columns. With three suffixes, a table of 43 columns holds
                // (43-3)/4 = 10 properties, so with a maximum of 10 it is full. The indexer throws
                // if a listed table has no column-count entry.
                int countOfXPropertiesInTable = (tableNamesWithCountOfColumns[existedTableName] - 3) / (1 + AdditionalXPropertyColumns.Length); // -3 for ID, ITEM_ID, ITEMTYPE_ID columns
                if (countOfXPropertiesInTable < maxCountOfXPropertiesInTable)
                {
                    return existedTableName;
                }
            }

            // The new name is the highest postfix plus one. For example, the base table with
            // postfix 0 and "…2" give 2, so "…3" is created, upper-cased. A postfix of 65535 would
            // wrap the ushort to 0.
            maxPostfixUShort++;
            string newTableName = (XPropertyValuesTableBase + maxPostfixUShort).ToUpper(CultureInfo.InvariantCulture);
            CreateTable(newTableName);
            PopulateNewTableByXPropertyContainers(newTableName);
            return newTableName;
        }

        /// <summary>
        /// Creates the values table and its class flatten-matrix table. The values table has a
        /// clustered primary key on (itemtype_id, item_id), so each item has one row, and a unique
        /// nonclustered index on id. The matrix table holds only an ID primary key; property
        /// columns are added to both later by AddXColumn.
        /// </summary>
        internal void CreateTable(string name)
        {
            string xPropertyMatrixClassTable = GetClassXPropertyFlattenMatrixName(name);

            var innovator = _database.InnDatabase;
            string createTableSql = string.Format(
                CultureInfo.InvariantCulture,
                @"
CREATE TABLE [{0}].{1}(
	[id] [char](32) NOT NULL,
	[item_id] [char](32) NOT NULL,
	[itemtype_id] [char](32) NOT NULL,
	CONSTRAINT {2} PRIMARY KEY CLUSTERED
	(
		[itemtype_id] ASC,
		[item_id] ASC
	)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]

CREATE UNIQUE NONCLUSTERED INDEX {3} ON [{0}].{1}
	(
		[id] ASC
	)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)

CREATE TABLE [{0}].{4}(
	[ID] [char](32) NOT NULL
	CONSTRAINT {5} PRIMARY KEY CLUSTERED
	(
		[ID] ASC
	) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
	) ON [PRIMARY]
",
                XPropertiesTableSchema,
                innovator.QuoteName(name),
                innovator.QuoteName("PK_" + name),
                innovator.QuoteName("IX_" + name + "_id"),
                innovator.QuoteName(xPropertyMatrixClassTable),
                innovator.QuoteName("PK_" + xPropertyMatrixClassTable));

            innovator.ExecuteSQL(createTableSql);
        }

        /// <summary>
        /// Copies every item_id and itemtype_id row from the base values table into the new table,
        /// using the database's new-id SQL expression for each row's id, so items already in the
        /// base table get a row in the new table.
        /// </summary>
        private void PopulateNewTableByXPropertyContainers(string tableName)
        {
            var innovator = _database.InnDatabase;
            string populateTableSql = string.Format(
                CultureInfo.InvariantCulture,
                @"
INSERT INTO {0}.{1}
SELECT {2}, item_id, itemtype_id
FROM {0}.{3}",
                _database.InnDatabase.QuoteName(XPropertiesTableSchema),
                _database.InnDatabase.QuoteName(tableName),
                _database.InnDatabase.sqlNewId(),
                _database.InnDatabase.QuoteName(XPropertyValuesTableBase)
            );
            innovator.ExecuteSQL(populateTableSql);
        }

        /// <summary>
        /// Returns 0 for a null or empty collection, because Max would throw on an empty sequence.
        /// </summary>
        internal static ushort GetMaxPostfixUShort(ICollection<string> values, string prefix)
        {
            if (values == null || values.Count == 0)
            {
                return 0;
            }

            return values.Max(t => GetPostfixUShort(t, prefix));
        }

        /// <summary>
        /// Returns the number after the first case-insensitive match of the prefix, or 0. With
        /// prefix "T", "t12" gives 12, while "T", "Tx" and "T70000" (too large for ushort) give 0,
        /// and so does a value with no match. The prefix is used as a regular-expression pattern,
        /// not as literal text, and the match is not anchored to the start.
        /// </summary>
        internal static ushort GetPostfixUShort(string value, string prefix)
        {
            ushort result = 0;
            string pattern = prefix + "(.*)";
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(value, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success && !ushort.TryParse(match.Groups[1].Value, out result))
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Drops in dependency order. SQL Server won't drop a column that a check constraint or
        /// index references, so the constraint and index go first. The user-defined type can go
        /// only after the column that uses it is gone.
        /// </summary>
        internal void DeleteXPropDefinitionColumns(PropertyInfo propertyInfo)
        {
            DropConstraintForXPropertyValueColumn(propertyInfo.Name, propertyInfo.StorageTable);

            if (propertyInfo.IsIndexed)
            {
                DropIndex(propertyInfo.StorageTable, propertyInfo.Name);
            }

            DropXPropertyDefinitionColumns(propertyInfo);
            if (propertyInfo.DataType == InnovatorDataType.list_)
            {
                _database.InnDatabase.DropUserDefinedDataType("DATA_TYPE_" + propertyInfo.Id);
            }
        }

        /// <summary>
        /// Removes all listed properties first, then rebuilds each secured function only once per
        /// storage table. Table names are compared without regard to case, so differently cased
        /// names count as one table.
        /// </summary>
        public void DeleteXPropDefinition(ICollection<PropertyInfo> propertiesInfo)
        {
            foreach (PropertyInfo propertyInfo in propertiesInfo)
            {
                DeleteXPropDefinitionColumns(propertyInfo);
            }

            foreach (string storageTable in propertiesInfo.Select(propertyInfo => propertyInfo.StorageTable).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                RebuildSecuredFunction(storageTable);
            }
        }

        /// <summary>
        /// Drops the value column and each companion column, then the $IS_DEFINED copy in the class
        /// flatten-matrix table. These are the same columns that AddXPropertyDefinitionColumns
        /// created.
        /// </summary>
        private void DropXPropertyDefinitionColumns(PropertyInfo propertyInfo)
        {
            DropXColumn(propertyInfo.StorageTable, propertyInfo.Name);
            foreach (string xColumnName in AdditionalXPropertyColumns)
            {
                DropXColumn(propertyInfo.StorageTable, string.Format(CultureInfo.InvariantCulture, "{0}${1}", propertyInfo.Name, xColumnName));
            }

            string classFlattenMatrixName = GetClassXPropertyFlattenMatrixName(propertyInfo.StorageTable);
            DropXColumn(classFlattenMatrixName, $"{propertyInfo.Name}$IS_DEFINED");
        }

        private void DropXColumn(string tableName, string columnName)
        {
            var innovator = _database.InnDatabase;
            string sql = string.Format(
                CultureInfo.InvariantCulture,
                @"ALTER TABLE {0}.{1} DROP COLUMN {2}",
                innovator.QuoteName(XPropertiesTableSchema),
                innovator.GetTableName(tableName),
                innovator.QuoteName(columnName));
            innovator.ExecuteSQL(sql);
        }

        /// <summary>
        /// Throws ArgumentException with the "xTableDoesNotExist" message when the target table is
        /// missing from XPropertiesTableSchema; otherwise it adds the column with the definition
        /// from GetXPropertyColumnDefinition.
        /// </summary>
        internal void AddXColumn(XPropertyColumn xPropertyColumn, string tableName)
        {
            var innovator = _database.InnDatabase;
            if (!innovator.TableExists(XPropertiesTableSchema, tableName))
            {
                throw new ArgumentException(_errorLookup.Lookup("xTableDoesNotExist"), nameof(tableName));
            }

            string sql = string.Format(
                CultureInfo.InvariantCulture,
                @"ALTER TABLE {0}.{1} ADD {2} {3}",
                innovator.QuoteName(XPropertiesTableSchema),
                innovator.GetTableName(tableName),
                innovator.QuoteName(xPropertyColumn.Name),
                GetXPropertyColumnDefinition(xPropertyColumn, innovator));
            _database.InnDatabase.ExecuteSQL(sql);
        }

        /// <summary>
        /// Indexes the value column with $IS_DEFINED as a second key and includes $PERMISSION_ID
        /// and $FLAGS, so those companion columns must already exist. It returns without doing
        /// anything when the value column is missing. The index name comes from GetNewIndexName.
        /// </summary>
        private void AddIndexForXPropInDb(string columnName, string tableName)
        {
            if (!_database.InnDatabase.TableColumnExists(XPropertiesTableSchema, tableName, columnName))
            {
                return;
            }

            var indexName = _database.InnDatabase.GetNewIndexName();
            var exceptionNormalizer = new ExceptionNormalizer(_errorLookup,
                                                              _serverEnvironment.ServerConfig,
                                                              _securityPermissions,
                                                              null,
                                                              null,
                                                              null,
                                                              null,
                                                              null,
                                                              null,
                                                              null);
            _database.InnDatabase.ExecuteSQL(string.Format(
                CultureInfo.InvariantCulture,
                @"
CREATE NONCLUSTERED INDEX {0} ON {1}.{2}
(
	{3} ASC,
	{4} ASC
)
INCLUDE
(
	{5},
	{6}
)
WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]",
                _database.InnDatabase.QuoteName(indexName),
                _database.InnDatabase.QuoteName(XPropertiesTableSchema),
                _database.InnDatabase.GetTableName(tableName),
                _database.InnDatabase.QuoteName(columnName),
                _database.InnDatabase.QuoteName(columnName + "$IS_DEFINED"),
                _database.InnDatabase.QuoteName(columnName + "$PERMISSION_ID"),
                _database.InnDatabase.QuoteName(columnName + "$FLAGS")),
                null,
                exceptionNormalizer);
        }

        /// <summary>
        /// Changes the type of an existing value column in the old property's storage table,
        /// addressing it by the new name, so any rename has to be done first. It throws
        /// ArgumentException when that storage table doesn't exist.
        /// </summary>
        internal void UpdateXColumnsInDb(PropertyInfo xPropertyColumnOld, XPropertyColumn xPropertyColumnNew)
        {
            InnovatorDatabase innovator = _database.InnDatabase;
            if (!innovator.TableExists(XPropertiesTableSchema, xPropertyColumnOld.StorageTable))
            {
                throw new ArgumentException("StorageTable");
            }

            // Drop user data type
            if (xPropertyColumnOld.DataType == InnovatorDataType.list_ && xPropertyColumnNew.InnovatorDataType != InnovatorDataType.list_)
            {
                _database.InnDatabase.DropUserDefinedDataType("DATA_TYPE_" + xPropertyColumnOld.Id);
            }

            // Create user data type
            if (xPropertyColumnNew.InnovatorDataType == InnovatorDataType.list_ && xPropertyColumnOld.DataType != InnovatorDataType.list_)
            {
                string columnDefinition = _database.InnDatabase.GetSQLType(xPropertyColumnNew.InnovatorDataType, null, xPropertyColumnNew.Precision, xPropertyColumnNew.Scale);
                _database.InnDatabase.CreateUserDefinedDataType("DATA_TYPE_" + xPropertyColumnNew.Id, columnDefinition, " NULL");
            }

            string sql = string.Format(
                CultureInfo.InvariantCulture,
                @"ALTER TABLE {0}.{1} ALTER COLUMN {2} {3}",
                innovator.QuoteName(XPropertiesTableSchema),
                innovator.GetTableName(xPropertyColumnOld.StorageTable),
                innovator.QuoteName(xPropertyColumnNew.Name),
                GetXPropertyColumnDefinition(xPropertyColumnNew, innovator));
            _database.InnDatabase.ExecuteSQL(sql);
        }

        /// <summary>
        /// tinyint_ companion columns always get the fixed "TINYINT SPARSE NULL" definition. Other
        /// columns first have their StoredLength replaced with the normalised length (this changes
        /// the passed column object), then get their definition built from an InnovatorDBColumn.
        /// </summary>
        internal static string GetXPropertyColumnDefinition(XPropertyColumn xPropertyColumn, InnovatorDatabase innovatorDatabase)
        {
            if (xPropertyColumn.XPropertyDataType == InnovatorXPropertyDataType.tinyint_)
            {
                return "TINYINT SPARSE NULL";
            }

            xPropertyColumn.StoredLength = GetXPropertyStoredLengthByDataType(xPropertyColumn.StoredLength, xPropertyColumn.InnovatorDataType);
            var dbColumn = new InnovatorDBColumn(xPropertyColumn.Name, xPropertyColumn.InnovatorDataType)
            {
                Sparse = xPropertyColumn.Sparse,
                Nullable = xPropertyColumn.Nullable,
                StoredLength = xPropertyColumn.StoredLength,
                Precision = xPropertyColumn.Precision,
                Scale = xPropertyColumn.Scale
            };
            return innovatorDatabase.GetColumnDefinition(dbColumn, ActionOnDbTableColumn.Add);
        }

        /// <summary>
        /// Converts the length to text so that GetDefaultStoredLengthIfEmpty can fill in a default
        /// for the data type when none is given, then converts it back to an int. The result is
        /// null when no length is given and there is no default.
        /// </summary>
        internal static int? GetXPropertyStoredLengthByDataType(int? storedLength, InnovatorDataType dataType)
        {
            string length = storedLength.HasValue ? storedLength.Value.ToString(CultureInfo.InvariantCulture) : null;
            length = ItemTypePropertyInfoModelExtensions.GetDefaultStoredLengthIfEmpty(length, dataType);
            return !string.IsNullOrEmpty(length) ? Convert.ToInt32(length, CultureInfo.InvariantCulture) : null;
        }
    }
}
