using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// Implementation of the IInnovatorDataSet interface for ADO.NET data servers.
    /// </summary>
    public class InnovatorDataSet : IDisposable, IInnovatorDataSet
    {
        protected DataSet InnDataSet;
        protected DataTable InnDataTable;
        protected DataRowCollection InnDataRowCollection;
        protected DataColumnCollection InnDataColumnCollection;
        protected int InnCurrentRow;
        protected DataRow InnCurrentDataRow;
        protected int InnCurrentTable;
        private readonly Dictionary<int, DataColumn> _columnsCacheByInt = new Dictionary<int, DataColumn>();
        private readonly Dictionary<string, DataColumn> _columnsCacheByString = new Dictionary<string, DataColumn>();

        /// <summary>
        /// Resets the cursor to the start of table i. Row index is set to 0, so the cursor lands
        /// on the first row of the table, both from the constructor and from NextRecordset. Column caches are cleared because cached
        /// DataColumn objects belong to the previous table.
        /// </summary>
        private void InitVariables(int i)
        {
            InnCurrentTable = i;
            InnCurrentRow = 0;
            InnCurrentDataRow = null;
            InnDataTable = InnDataSet.Tables[InnCurrentTable];
            InnDataRowCollection = InnDataTable.Rows;
            InnDataColumnCollection = InnDataTable.Columns;
            _columnsCacheByInt.Clear();
            _columnsCacheByString.Clear();
        }

        /// <summary>
        /// Constructs an InnovatorDataSet from a native data set.
        /// </summary>
        /// <param name="dataSet">ADO.NET DataSet.</param>
        public InnovatorDataSet(DataSet dataSet)
        {
            this.InnDataSet = dataSet;
            this.InitVariables(0);
        }

        /// <summary>
        /// Writes xml to the passed-in stream.
        /// </summary>
        /// <param name="stream">The stream to write the xml to.</param>
        public void WriteXml(Stream stream)
        {
            this.InnDataSet.WriteXml(stream);
        }

        /// <summary>
        /// Row lookup is lazy and cached until MoveNext, MoveFirst or InitVariables clears it.
        /// Reading past the last row throws from the DataRowCollection indexer, so callers must
        /// check Eof first.
        /// </summary>
        private DataRow GetCurrentDataRow()
        {
            if (this.InnCurrentDataRow == null)
            {
                this.InnCurrentDataRow = this.InnDataRowCollection[this.InnCurrentRow];
            }
            return this.InnCurrentDataRow;
        }

        /// <summary>
        /// Native data type of the data server.
        /// </summary>
        public Array Fields
        {
            get
            {
                return this.GetCurrentDataRow().ItemArray;
            }
        }

        /// <summary>
        /// Caches column lookups per table. A missing index throws from the Columns indexer and
        /// nothing is cached.
        /// </summary>
        private DataColumn GetColumn(int index)
        {

            if (!this._columnsCacheByInt.TryGetValue(index, out DataColumn result))
            {
                result = this.InnDataTable.Columns[index];
                this._columnsCacheByInt.Add(index, result);
            }

            return result;
        }

        public object this[int index]
        {
            get
            {
                DataColumn column = this.GetColumn(index);
                var res = this.GetCurrentDataRow()[column];
                return res;
            }
            set
            {
                DataColumn column = this.GetColumn(index);
                this.GetCurrentDataRow()[column] = value;
            }
        }

        [Obsolete("Obsolete since 12.0. Do not use in core.", false)]
        public object Value(int index)
        {
            return this[index];
        }

        /// <summary>
        /// Columns[name] returns null for an unknown name, and that null is cached. Later reads
        /// then fail inside the DataRow indexer, not here.
        /// </summary>
        private DataColumn GetColumn(string columnName)
        {
            if (!this._columnsCacheByString.TryGetValue(columnName, out DataColumn result))
            {
                result = this.InnDataTable.Columns[columnName];
                this._columnsCacheByString.Add(columnName, result);
            }

            return result;
        }

        public object this[string index]
        {
            get
            {
                DataColumn dataColumn = this.GetColumn(index);
                var res = this.GetCurrentDataRow()[dataColumn];
                return res;
            }
            set
            {
                DataColumn dataColumn = this.GetColumn(index);
                this.GetCurrentDataRow()[dataColumn] = value;
            }
        }

        public object Value(string index)
        {
            return this[index];
        }

        /// <summary>
        /// Substitutes ifNullValue only for DBNull. A real column value is returned unchanged, even
        /// if it equals ifNullValue.
        /// </summary>
        public object this[int index, object ifNullValue]
        {
            get
            {
                object obj = this[index];
                return !Convert.IsDBNull(obj) ? obj : ifNullValue;
            }
        }

        public object Value(int index, object ifNullValue)
        {
            return this[index, ifNullValue];
        }

        public object this[string index, object ifNullValue]
        {
            get
            {
                object obj = this[index];
                return !Convert.IsDBNull(obj) ? obj : ifNullValue;
            }
        }

        /// <summary>
        /// Booleans are read as strings: any non-null value other than "0" is true, so "1" and ""
        /// both give true. A null column gives null for bool? and throws for bool. Other types use
        /// DataRow.Field&lt;T&gt;, which throws on a type mismatch.
        /// </summary>
        public T GetValue<T>(int index)
        {
            //Special check for bool values that are present in NET6+ as string
            if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
            {
                var strVal = this.GetCurrentDataRow().Field<string>(index);
                if (strVal != null)
                {
                    return (T)(object)(strVal != "0");
                }
                else if (Nullable.GetUnderlyingType(typeof(T)) != null)
                {
                    return (T)(object)null;
                }
                else
                {
                    throw new InvalidCastException("Unable to cast null to boolean");
                }
            }
            else
                return this.GetCurrentDataRow().Field<T>(index);
        }

        public T GetValue<T>(string index)
        {
            //Special check for bool values that are present in NET6+ as string
            if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
            {
                var strVal = this.GetCurrentDataRow().Field<string>(index);
                if (strVal != null)
                {
                    return (T)(object)(strVal != "0");
                }
                else if (Nullable.GetUnderlyingType(typeof(T)) != null)
                {
                    return (T)(object)null;
                }
                else
                {
                    throw new InvalidCastException("Unable to cast null to boolean");
                }
            }
            else
                return this.GetCurrentDataRow().Field<T>(index);
        }
        public object Value(string index, object ifNullValue)
        {
            return this[index, ifNullValue];
        }

        /// <summary>
        /// True if no records are present in the result set.
        /// </summary>
        public bool Eof
        {
            get
            {
                // Also true when the table has no rows, because the row index starts at 0 and
                // Count is 0.
                return this.InnCurrentRow >= this.InnDataRowCollection.Count;
            }
        }

        /// <summary>
        /// Linear scan with VB string comparison in binary mode, so the match is case-sensitive.
        /// Returns -1 when no column matches.
        /// </summary>
        public int GetOrdinal(string name)
        {
            int index = 0;
            int columnCount = this.InnDataColumnCollection.Count;
            while (index < columnCount)
            {
                if (Operators.CompareString(this.InnDataColumnCollection[index].ColumnName, name, false) == 0)
                    break;
                ++index;
            }
            if (index == this.InnDataColumnCollection.Count)
                index = -1;
            return index;
        }

        /// <summary>
        /// Returns null when no column has the given ordinal.
        /// </summary>
        public string GetName(int ordinal)
        {
            int index = 0;
            int columnCount = this.InnDataColumnCollection.Count;
            while (index < columnCount && this.InnDataColumnCollection[index].Ordinal != ordinal)
                ++index;
            if (index == this.InnDataColumnCollection.Count)
                return null;
            return this.InnDataColumnCollection[index].ColumnName;
        }

        /// <summary>
        /// Advances to the next record.
        /// </summary>
        public void MoveNext()
        {
            // checked makes an overflow of the row counter throw instead of wrapping to a negative
            // index.
            this.InnCurrentRow = checked(this.InnCurrentRow + 1);
            this.InnCurrentDataRow = null;
        }

        /// <summary>
        /// Advances to the next result set.
        /// </summary>
        public void NextRecordset()
        {
            // Throws from the Tables indexer when there is no next table.
            this.InitVariables(checked(this.InnCurrentTable + 1));
        }

        /// <summary>
        /// Moves to the first record in the current result set.
        /// </summary>
        public void MoveFirst()
        {
            this.InnCurrentRow = 0;
            this.InnCurrentDataRow = null;
        }

        /// <summary>
        /// True if specified column in the current row contains a null.  Can be
        /// used to test for SQL Server null values, where the column is not in
        /// addftype=boolean format.
        /// </summary>
        /// <param name="index">Ordinal position of column to test, where ordinal position
        /// is based on 0</param>
        /// <returns>True if specified column contains a null</returns>
        public bool IsNull(int index)
        {
            DataColumn dataColumn = this.GetColumn(index);
            return this.GetCurrentDataRow().IsNull(dataColumn);
        }

        /// <summary>
        /// True if specified column in the current row contains a null
        /// </summary>
        /// <param name="columnName">Name of column to test</param>
        /// <returns>True if specified column contains a null</returns>
        public bool IsNull(string columnName)
        {
            // Past the last row the column is reported as null instead of throwing; the int
            // overload has no such check.
            if (Eof)
            {
                return true;
            }
            DataColumn dataColumn = this.GetColumn(columnName);
            return this.GetCurrentDataRow().IsNull(dataColumn);
        }

        /// <summary>
        /// Releases the underlying object.  Should be called once the result set
        /// has been read.
        /// </summary>
        [Obsolete("Obsolete starting from 9.2 SP3.", false)]
        public void Close()
        {
            // Clear removes the rows but keeps the tables and columns, so existing cursor state
            // points at empty row collections.
            this.InnDataSet.Clear();
        }

        /// <summary>
        /// Number of rows in the current result set.
        /// </summary>
        public int RowsNumber
        {
            get
            {
                var rows = this.InnDataRowCollection;
                if (rows == null)
                    return 0;
                return rows.Count;
            }
        }

        /// <summary>
        /// True if there are rows in the current result set.
        /// </summary>
        public bool HasRows
        {
            get
            {
                return RowsNumber > 0;
            }
        }

        /// <summary>
        /// Number of fields in the current result set.
        /// </summary>
        public int FieldCount
        {
            get
            {
                return this.InnDataColumnCollection.Count;
            }
        }

        /// <summary>
        /// Merges raw data from another dataset, combining rows with matching values in the key column.
        /// </summary>
        /// <param name="dataSet">Dataset containing rows to merge.</param>
        /// <param name="keyColumnName">Name of the key column to match rows on.</param>
        private void Merge(DataSet dataSet, string keyColumnName)
        {
            if (dataSet == null)
            {
                throw new System.ArgumentNullException("dataSet");
            }

            if (string.IsNullOrWhiteSpace(keyColumnName))
            {
                throw new System.ArgumentException("Key column name cannot be null or empty", "keyColumnName");
            }

            // Validate the source dataset has exactly one table
            if (dataSet.Tables.Count != 1)
            {
                throw new System.ArgumentException("DataSet must contain exactly one table", "dataSet");
            }

            // Validate our dataset has exactly one table
            if (this.InnDataSet.Tables.Count != 1)
            {
                throw new System.InvalidOperationException("InnovatorDataSet must contain exactly one table");
            }

            var sourceTable = dataSet.Tables[0];

            // Validate both tables contain the key column
            if (!sourceTable.Columns.Contains(keyColumnName))
            {
                throw new System.ArgumentException($"Source DataSet table must contain a '{keyColumnName}' column", "dataSet");
            }

            if (!this.InnDataTable.Columns.Contains(keyColumnName))
            {
                throw new System.InvalidOperationException($"InnovatorDataSet table must contain a '{keyColumnName}' column");
            }

            // Set the primary key on both tables using the key column
            if (this.InnDataTable.PrimaryKey == null || this.InnDataTable.PrimaryKey.Length == 0)
            {
                this.InnDataTable.PrimaryKey = new[] { this.InnDataTable.Columns[keyColumnName] };
            }

            if (sourceTable.PrimaryKey == null || sourceTable.PrimaryKey.Length == 0)
            {
                sourceTable.PrimaryKey = new[] { sourceTable.Columns[keyColumnName] };
            }

            // Merge without preserving changes, using the primary key for matching
            InnDataSet.Merge(dataSet, false, MissingSchemaAction.Add);
        }

        /// <summary>
        /// Only InnovatorDataSet sources are supported, because the merge needs the underlying
        /// DataSet.
        /// </summary>
        public void Merge(IInnovatorDataSet sourceDataSet, string keyColumnName)
        {
            if (sourceDataSet is null)
            {
                throw new System.ArgumentNullException(nameof(sourceDataSet));
            }

            if (sourceDataSet is InnovatorDataSet sds)
            {
                Merge(sds.InnDataSet, keyColumnName);
            }
            else
            {
                throw new System.NotSupportedException("Source dataset must be an InnovatorDataSet instance");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
        }

    }
}
