/*
 * Changes only how conditions become SQL signs for Text properties: "eq" and "ne" become "like"
 * and "not like", and everything else follows the base mapping.
 */
using System;

namespace Aras.Server.Core
{
    /// <summary>
    /// Represents a SQL query builder for 'Text' property type.
    /// </summary>
    internal class TextPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        internal TextPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) : base(propertyInfo)
        {
        }

        /// <summary>
        /// Only the sign changes. Base ConvertCriteriaToSqlClause still picks "{0} {1} {2} " for
        /// "eq", with no ESCAPE. GetDbParamValue checks the condition rather than the sign, so the
        /// value keeps any % or _ as given.
        /// </summary>
        protected override string GetSignByCondition(string condition)
        {
            if (string.Equals(condition, "eq", StringComparison.OrdinalIgnoreCase))
            {
                return "like";
            }
            else if (string.Equals(condition, "ne", StringComparison.OrdinalIgnoreCase))
            {
                return "not like";
            }
            else
            {
                return base.GetSignByCondition(condition);
            }
        }
    }
}
