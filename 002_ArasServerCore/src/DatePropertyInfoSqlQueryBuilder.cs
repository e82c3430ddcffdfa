/*
 * Turns criteria on date properties into SQL, reading user-entered local dates in the time zone
 * captured when the builder was created. Single-value comparisons (eq, ne, lt, le, gt, ge) parse
 * one date. The in, not in, between and not between conditions split the value into several dates,
 * validate each through TryGetValidateParsedDateValues and rejoin them as a SQL fragment. For like
 * and not like, GetPropertyName compares against the column converted to text. Anything else falls
 * through to the base builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Aras.I18NUtils;
using Aras.Server.Core.Abstractions.Internal;
using FaultCodes = Aras.Server.Core.FaultCodes;

namespace Aras.Server.Core
{
    internal class DatePropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        private readonly string _timeZone;

        internal DatePropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo, string timeZone)
            : base(propertyInfo)
        {
            _timeZone = timeZone;
        }

        protected override object GetDbParamValue(IInnovatorDatabase innovatorDatabase, String condition, String value, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            // Conditions are matched case-sensitively here, so an upper-case 'EQ' is not parsed as
            // a date and goes to the base handling.
            if (string.Equals(condition, "eq", StringComparison.Ordinal) ||
                string.Equals(condition, "ne", StringComparison.Ordinal) ||
                string.Equals(condition, "lt", StringComparison.Ordinal) ||
                string.Equals(condition, "le", StringComparison.Ordinal) ||
                string.Equals(condition, "gt", StringComparison.Ordinal) ||
                string.Equals(condition, "ge", StringComparison.Ordinal))
            {
                return DateTimeConverter.ParseFromLocal(_timeZone, value);
            }

            if (string.Equals(condition, "in", StringComparison.Ordinal) ||
                string.Equals(condition, "not in", StringComparison.Ordinal))
            {
                // The list form returns SQL text, not a DateTime: each comma-separated date is
                // converted and the pieces are rejoined with commas.
                return GetValidatedDateValues(value, ",", _timeZone, dbCmdParams, innovatorDatabase);
            }

            return base.GetDbParamValue(innovatorDatabase, condition, value, dbCmdParams);
        }

        internal override String GetPropertyName(IInnovatorDatabase innovatorDatabase, String tableName, String condition, String languageCode, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            if (string.Equals(condition, "like", StringComparison.Ordinal) ||
                string.Equals(condition, "not like", StringComparison.Ordinal))
            {
                // The column is converted to varchar(19) so it can be matched as text; the style
                // argument is bound through the shared Int126 constant parameter.
                var intParameter = dbCmdParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int126);
                return "convert(varchar(19)," + innovatorDatabase.QuoteName(tableName) + "." + innovatorDatabase.QuoteName(this.PropertyInfo.Name) + "," + intParameter + ")";
            }

            return base.GetPropertyName(innovatorDatabase, tableName, condition, languageCode, dbCmdParams);
        }

        protected internal override String ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator,
                                                                      String tableName, PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo)
        {
            string propertySqlCondition;
            // These checks ignore case, unlike GetDbParamValue. A value 'A and B' is split into A
            // and B, each is converted, and the two results are rejoined with ' and ' after the
            // condition keyword.
            if (string.Equals(propertyCriteriaArgs.Condition, "between", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyCriteriaArgs.Condition, "not between", StringComparison.OrdinalIgnoreCase))
            {
                propertySqlCondition = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", GetPropertyName(innovatorDatabase, GetForeignTableAlias(tableName), propertyCriteriaArgs.Condition, propertyCriteriaArgs.LangCode, queryDataInfo.DbCommandParameters),
                                                                                                   propertyCriteriaArgs.Condition,
                                                                                                   this.GetValidatedDateValues(propertyCriteriaArgs.Value, " and ", _timeZone, queryDataInfo.DbCommandParameters, innovatorDatabase));
            }
            else if (propertyCriteriaArgs.FilteringAcrossMultiType != null && propertyCriteriaArgs.FilteringAcrossMultiType.IsAcrossMultiTypeFlterMode)
            {
                // In across-multi-type filter mode the Value is appended after IN as it stands,
                // with no date parsing.
                propertySqlCondition = GetPropertyName(innovatorDatabase, GetForeignTableAlias(tableName), propertyCriteriaArgs.Condition, propertyCriteriaArgs.LangCode, queryDataInfo.DbCommandParameters) + " IN " + propertyCriteriaArgs.Value;
            }
            else
            {
                propertySqlCondition = base.ConvertCriteriaToSqlClause(cacheItemType, cacheProperties, innovatorDatabase, whereClauseValidator,
                                              tableName, propertyCriteriaArgs, queryDataInfo);
            }

            return propertySqlCondition;
        }

        internal String GetValidatedDateValues(string dateValues, string splitCriteria, string timeZone, InnovatorDBCommandParameterCollection dbCmdParams, IInnovatorDatabase innovatorDatabase)
        {
            var dateInfos = new List<DateParseInfo>();
            if (!TryGetValidateParsedDateValues(dateValues, splitCriteria, timeZone, true, out dateInfos))
            {
                // The parse stops at the first bad entry and adds it last, so Last() is the value
                // that failed.
                var invalidDateInfo = dateInfos.Last();
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "Value " + invalidDateInfo.Value + " for " + this.PropertyInfo.Name + " is invalid (" + invalidDateInfo.Error + ")");
            }

            // Parsed dates go through ConvertDotNetDateToSqlDate, which also receives dbCmdParams;
            // entries kept as CONVERT( or CAST( expressions are copied in their original text.
            return string.Join(splitCriteria,
                              dateInfos.Select(inputDateInfo => inputDateInfo.ParsedDate.HasValue ? innovatorDatabase.ConvertDotNetDateToSqlDate(inputDateInfo.ParsedDate.Value, dbCmdParams) : inputDateInfo.Value));
        }

        /// <summary>
        /// Splits dateValues on splitCriteria, which is used as a case-insensitive regular
        /// expression, and records a DateParseInfo for each part up to the first failure. It
        /// returns false at that failure, with the failing part as the list's last entry, and
        /// returns true only when every part either parsed or was an accepted SQL expression.
        /// </summary>
        internal static bool TryGetValidateParsedDateValues(
            string dateValues,
            string splitCriteria,
            string timeZone,
            bool allowSqlFunctions,
            out List<DateParseInfo> dateInfos)
        {
            dateInfos = new List<DateParseInfo>();

            var strsDate = Regex.Split(dateValues, splitCriteria, RegexOptions.IgnoreCase);

            for (var i = 0; i < strsDate.Length; i++)
            {
                var strDate = strsDate[i];
                // Detection and parsing use the trimmed, upper-cased text, while DateParseInfo
                // keeps the original, untrimmed part for error messages and for passthrough.
                var strDateWithTrim = strDate.ToUpper(CultureInfo.InvariantCulture).Trim();
                // A part containing CONVERT( or CAST( anywhere is treated as a SQL expression and
                // is not parsed as a date.
                if (strDateWithTrim.IndexOf("CONVERT(", StringComparison.OrdinalIgnoreCase) == -1 &&
                    strDateWithTrim.IndexOf("CAST(", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    try
                    {
                        var date = DateTimeConverter.ParseFromLocal(timeZone, strDateWithTrim);
                        dateInfos.Add(new DateParseInfo(strDate, date, null, true));
                    }
                    catch (Exception e)
                    {
                        dateInfos.Add(new DateParseInfo(strDate, null, e.Message, false));
                        return false;
                    }
                }
                else
                {
                    // SQL expressions are accepted only when allowSqlFunctions is true; otherwise
                    // the part is recorded with no error message and the scan stops.
                    if (!allowSqlFunctions)
                    {
                        dateInfos.Add(new DateParseInfo(strDate, null, null, false));
                        return false;
                    }
                    else
                    {
                        dateInfos.Add(new DateParseInfo(strDate, null, null, true));
                    }
                }
            }

            return true;
        }
    }
}
