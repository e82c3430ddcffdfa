/*
 * Builds WHERE clauses for a property whose column holds several elements, comparing the column's
 * set of elements with the argument's set of elements instead of comparing whole strings.
 * GetSignByCondition first maps the incoming condition to a set relation.
 * ConvertCriteriaToSqlClause then registers three command parameters: the argument, a comma
 * separator and a backslash escape. It expands the relation into SQL that counts distinct elements
 * returned by [innovator].[GenerateTableOfValues]. The null tests "is", "is not", "is null" and
 * "is not null" skip all of this and are handled by the base builder.
 */
using System;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class MultiValueListPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        internal MultiValueListPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) : base(propertyInfo)
        {
        }

        ///////////////////////////////////////////////////////////////////////////
        #region Handle Conditions

        protected override string GetSignByCondition(string condition)
        {
            // Set meanings used by ConvertCriteriaToSqlClause: "like" becomes ">=", meaning the
            // column contains every argument element, and "in" becomes "<=", meaning every column
            // element appears in the argument. The two negations keep their own signs so they get
            // their own branches.
            if (string.Equals(condition, "like", StringComparison.OrdinalIgnoreCase))
            {
                return ">=";
            }
            else if(string.Equals(condition, "not like", StringComparison.OrdinalIgnoreCase))
            {
                return "not like";
            }
            else if (string.Equals(condition, "in", StringComparison.OrdinalIgnoreCase))
            {
                return "<=";
            }
            else if (string.Equals(condition, "not in", StringComparison.OrdinalIgnoreCase))
            {
                return "not in";
            }
            else
            {
                // Other conditions use the base mapping, so "eq" gives "=", "gt" gives ">", "le"
                // gives "<=" and so on. Any sign that ConvertCriteriaToSqlClause has no branch for
                // leaves its clause as an empty string.
                return base.GetSignByCondition(condition);
            }
        }

        protected internal override string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator, string tableName, PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo)
        {
            string queryClause = string.Empty;
            // Each unique name is requested after the previous parameter has been added, so the
            // collection already holds it when the next name is chosen. For "like",
            // GetDbParamValue has already escaped the argument and turned * into %.
            var paramName = this.GetUniqueParamName(innovatorDatabase, tableName, queryDataInfo.DbCommandParameters);
            queryDataInfo.DbCommandParameters.Add(paramName, this.GetDbParamType(propertyCriteriaArgs.Condition), this.GetDbParamValue(innovatorDatabase, propertyCriteriaArgs.Condition, propertyCriteriaArgs.Value, queryDataInfo.DbCommandParameters));
            var separator = this.GetUniqueParamName(innovatorDatabase, tableName, queryDataInfo.DbCommandParameters);
            queryDataInfo.DbCommandParameters.Add(separator, InnovatorDataType.string_, ",");
            var screenParameter = this.GetUniqueParamName(innovatorDatabase, tableName, queryDataInfo.DbCommandParameters);
            queryDataInfo.DbCommandParameters.Add(screenParameter, InnovatorDataType.string_, "\\");
            // Null tests apply to the column as a whole, so these conditions go to the base
            // builder and are not split into elements. The lookup ignores case, so "IS NULL"
            // written in capitals also goes to the base builder.
            var conditionsForTrimDelimiterAtEnds = new[] { "is", "is not", "is null", "is not null" };
            if (System.Array.FindIndex(conditionsForTrimDelimiterAtEnds, c => string.Equals(c, propertyCriteriaArgs.Condition, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                string itemProperty = innovatorDatabase.QuoteName(this.GetForeignTableAlias(tableName)) + "." + innovatorDatabase.QuoteName(this.PropertyInfo.Name);
                // The four subqueries count distinct elements, so duplicates count once: "a,a,b"
                // gives 2. The two matched counts join the column's elements to the argument's
                // elements with LIKE, so an argument element such as "a%" can match several column
                // elements.
                string itemPropertyLength = $"(SELECT COUNT(*) FROM (SELECT DISTINCT value FROM [innovator].[GenerateTableOfValues]({itemProperty}, {separator}, {screenParameter})) t$)";
                string argsValueLength = $"(SELECT COUNT(*) FROM (SELECT DISTINCT value FROM [innovator].[GenerateTableOfValues]({paramName}, {separator}, {screenParameter})) t$)";
                string matchedValuesCountByItemPropertyValues = $"(SELECT COUNT(*) FROM (SELECT DISTINCT v$1.value FROM [innovator].[GenerateTableOfValues]({itemProperty}, {separator}, {screenParameter}) v$1 INNER JOIN [innovator].[GenerateTableOfValues]({paramName}, {separator}, {screenParameter}) v$2 ON v$1.value like v$2.value) t$)";
                string matchedValuesCountByArgsValues = $"(SELECT COUNT(*) FROM (SELECT DISTINCT v$2.value FROM [innovator].[GenerateTableOfValues]({itemProperty}, {separator}, {screenParameter}) v$1 INNER JOIN [innovator].[GenerateTableOfValues]({paramName}, {separator}, {screenParameter}) v$2 ON v$1.value like v$2.value) t$)";
                string sign = this.GetSignByCondition(propertyCriteriaArgs.Condition);
                // Worked example with column "a,b,c" and argument "a,b": itemPropertyLength is 3,
                // argsValueLength is 2, and both matched counts are 2. "=" needs both pairs equal,
                // so it is false. ">" needs every argument element matched but not every column
                // element, so it is true. ">=" from "like" is true, and "<=" from "in" is false.
                if (string.Equals(sign, "=", StringComparison.Ordinal))
                {
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} = {1} AND {2} = {3}", itemPropertyLength, matchedValuesCountByItemPropertyValues, argsValueLength, matchedValuesCountByArgsValues);
                }
                else if (string.Equals(sign, "!=", StringComparison.Ordinal))
                {
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} != {1} OR {2} != {3}", itemPropertyLength, matchedValuesCountByItemPropertyValues, argsValueLength, matchedValuesCountByArgsValues);
                }
                else if (string.Equals(sign, ">", StringComparison.Ordinal))
                {
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} != {1} AND {2} = {3}", itemPropertyLength, matchedValuesCountByItemPropertyValues, argsValueLength, matchedValuesCountByArgsValues);
                }
                else if (string.Equals(sign, ">=", StringComparison.Ordinal))
                {
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} = {1}", argsValueLength, matchedValuesCountByArgsValues);
                }
                else if (string.Equals(sign, "<", StringComparison.Ordinal))
                {
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} = {1} AND {2} != {3}", itemPropertyLength, matchedValuesCountByItemPropertyValues, argsValueLength, matchedValuesCountByArgsValues);
                }
                else if (string.Equals(sign, "<=", StringComparison.Ordinal))
                {
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} = {1}", itemPropertyLength, matchedValuesCountByItemPropertyValues);
                }
                else if (string.Equals(sign, "not like", StringComparison.Ordinal))
                {
                    // "not like" holds when some argument element has no match in the column.
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} != {1}", argsValueLength, matchedValuesCountByArgsValues);
                }
                else if (string.Equals(sign, "not in", StringComparison.Ordinal))
                {
                    // "not in" holds when some column element has no match in the argument.
                    queryClause = string.Format(CultureInfo.InvariantCulture, "{0} != {1}", itemPropertyLength, matchedValuesCountByItemPropertyValues);                
                }
            }
            else
            {
                queryClause = base.ConvertCriteriaToSqlClause(cacheItemType, cacheProperties, innovatorDatabase, whereClauseValidator, tableName, propertyCriteriaArgs, queryDataInfo);
            }

            return queryClause;
        }
        #endregion
    }
}
