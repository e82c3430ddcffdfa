namespace Aras.Server.Core
{
    /// <summary>
    /// Turns a search condition on a column into a SQL clause, for the conditions it handles.
    /// </summary>
    internal interface IConditionCriteriaToSqlClauseConverter
    {
        /// <inheritdoc />
        bool IsHandle(string condition);

        /// <inheritdoc />
        string Convert(string columnName, string conditionSign, string value);
    }
}
