namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// A forward-reading cursor over the rows of a database select result.
    /// </summary>
    public interface IInnovatorDataSet : IDisposable
    {
        object this[int index] { get; set; }
        object this[string index] { get; set; }

        /// <summary>
        /// Substitutes ifNullValue only for DBNull. A real column value is returned unchanged, even
        /// if it equals ifNullValue.
        /// </summary>
        object this[int index, object ifNullValue] { get; }
        object this[string index, object ifNullValue] { get; }

        /// <summary>
        /// Booleans are read as strings: any non-null value other than "0" is true, so "1" and ""
        /// both give true. A null column gives null for bool? and throws for bool. Other types use
        /// DataRow.Field&lt;T&gt;, which throws on a type mismatch.
        /// </summary>
        T GetValue<T>(int index);
        T GetValue<T>(string index);

        /// <summary>
        /// True if no records are present in the result set.
        /// </summary>
        bool Eof { get; }

        /// <summary>
        /// Advances to the next record.
        /// </summary>
        void MoveNext();

        /// <summary>
        /// Moves to the first record in the current result set.
        /// </summary>
        void MoveFirst();

        /// <summary>
        /// True if specified column in the current row contains a null
        /// </summary>
        /// <param name="columnName">Name of column to test</param>
        /// <returns>True if specified column contains a null</returns>
        bool IsNull(string columnName);

        /// <summary>
        /// Number of rows in the current result set.
        /// </summary>
        int RowsNumber { get; }

        /// <summary>
        /// Only InnovatorDataSet sources are supported, because the merge needs the underlying
        /// DataSet.
        /// </summary>
        void Merge(IInnovatorDataSet sourceDataSet, string keyColumnName);
    }
}
