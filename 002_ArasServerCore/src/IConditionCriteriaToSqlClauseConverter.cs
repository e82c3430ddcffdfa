namespace Aras.Server.Core
{
    internal interface IConditionCriteriaToSqlClauseConverter
    {
        /// <inheritdoc />
        bool IsHandle(string condition);

        /// <inheritdoc />
        string Convert(string columnName, string conditionSign, string value);
    }
}
