/*
 * Turns one property into SQL fragments for an item query: WHERE conditions built from a condition
 * name and a value, conditions comparing the property with another property, and SELECT columns
 * with their aliases. A condition is first matched to a format template with placeholders {0} for
 * the column, {1} for the sign and {2} for the parameter. The property helper, chosen by
 * IsExtended, may then rewrite the template and decide whether a value parameter is needed. The
 * template is filled through GetSignByCondition and GetPropertyName, and derived builders change
 * the result by overriding these virtual steps. Federated properties yield an empty clause and no
 * column.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core
{
    internal class PropertyInfoSqlQueryBuilder
    {
        internal const string ItemPermissionColumnAlias = "id_$_permission";

        private IPropertyInfoHelper _propertyInfoHelper;

        internal virtual PropertyInfo PropertyInfo
        {
            get;
        }

        /// <summary>
        /// The helper is created on first access and then cached. IsExtended is read only once, so
        /// PropertyInfo must be set before any member that uses the helper runs.
        /// </summary>
        private IPropertyInfoHelper PropertyInfoHelper
        {
            get
            {
                if (this._propertyInfoHelper == null)
                {
                    if (this.PropertyInfo.IsExtended)
                    {
                        this._propertyInfoHelper = new XPropertyInfoHelper();
                    }
                    else
                    {
                        this._propertyInfoHelper = new BasePropertyInfoHelper();
                    }
                }
                return this._propertyInfoHelper;
            }
        }

        /// <summary>
        /// Leaves PropertyInfo null unless a derived type overrides the virtual getter, and members
        /// here dereference it.
        /// </summary>
        protected PropertyInfoSqlQueryBuilder()
        {
        }

        internal PropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo)
        {
            this.PropertyInfo = propertyInfo;
        }

        /// <summary>
        /// This function is used to change or set any property value before inserting it as a database parameter
        /// </summary>
        protected virtual object GetDbParamValue(IInnovatorDatabase innovatorDatabase, string condition, string value, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            if (string.Equals(condition, "like", StringComparison.OrdinalIgnoreCase) || string.Equals(condition, "not like", StringComparison.OrdinalIgnoreCase))
            { //escape backslash and underscore so the database doesn't interpret them as mask symbols; '*' becomes the database mask symbol
                // Backslashes are doubled first so the escapes added next are not doubled again.
                // Example: "a_b*" becomes "a\_b%", and "C:\x" becomes "C:\\x".
                value = value.Replace("\\", @"\\").Replace("*", "%").Replace("_", "\\_");
            }

            return value;
        }

        /// <summary>
        /// This function is used to change or set database parameter type
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        protected InnovatorDataType GetDbParamType(string condition)
        {
            // A like pattern such as "12%" is not a valid value of a numeric type, so like
            // conditions always bind as string.
            if (string.Equals(condition, "like", StringComparison.OrdinalIgnoreCase) || string.Equals(condition, "not like", StringComparison.OrdinalIgnoreCase))
            {
                return InnovatorDataType.string_;
            }

            return this.PropertyInfo.DataType;
        }

        internal virtual string GetPropertyName(IInnovatorDatabase innovatorDatabase, string tableName, string condition, string languageCode, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            return innovatorDatabase.QuoteName(tableName) + "." + innovatorDatabase.QuoteName(this.PropertyInfo.Name);
        }

        /// <summary>
        /// This function is used to change or set condition mapping rules
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        protected virtual string GetSignByCondition(string condition)
        {
            var result = string.Empty;

            //normalize the condition
            condition = condition?.ToLowerInvariant().Replace(" ", "_");

            // Enum.TryParse also accepts numbers: "3" parses as le and returns "<=". An
            // out-of-range number such as "99" parses but hits the default case and throws
            // InvalidOperationException.
            if (Enum.TryParse<ConditionType>(condition, out var sqlCondition))
            {
                switch (sqlCondition)
                {
                    case ConditionType.eq:
                        result = "=";
                        break;
                    case ConditionType.ne:
                        result = "!=";
                        break;
                    case ConditionType.lt:
                        result = "<";
                        break;
                    case ConditionType.le:
                        result = "<=";
                        break;
                    case ConditionType.gt:
                        result = ">";
                        break;
                    case ConditionType.ge:
                        result = ">=";
                        break;
                    case ConditionType.@in:
                        result = "IN";
                        break;
                    case ConditionType.not_in:
                        result = "NOT IN";
                        break;
                    case ConditionType.@is:
                        result = "IS";
                        break;
                    case ConditionType.like:
                        result = "LIKE";
                        break;
                    case ConditionType.not_like:
                        result = "NOT LIKE";
                        break;
                    case ConditionType.is_null:
                        result = "IS NULL";
                        break;
                    case ConditionType.is_not_null:
                        result = "IS NOT NULL";
                        break;
                    case ConditionType.between:
                        result = "BETWEEN";
                        break;
                    case ConditionType.not_between:
                        result = "NOT BETWEEN";
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }

            if (string.IsNullOrEmpty(result))
            {
                // Names outside the enum, such as "exists", are resolved by the helper, which
                // receives the normalized lowercase, underscored form.
                result = this.PropertyInfoHelper.GetSignByCondition(condition);
            }

            return result;
        }

        /// <summary>
        /// Gets returns T_o_m_metatable alias for extended properties, otherwise returns mainTableAlias
        /// </summary>
        protected internal string GetForeignTableAlias(string mainTableAlias)
        {
            if (!this.PropertyInfo.IsExtended)
            {
                return mainTableAlias;
            }

            // Example: alias "t" with StorageTable "X" gives "t_X", the same alias that
            // AddJoinForXPropertyValuesTable registers for its join.
            return mainTableAlias + "_" + this.PropertyInfo.StorageTable;
        }

        protected string GetUniqueParamName(IInnovatorDatabase innovatorDatabase, string tableName, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            return innovatorDatabase.GetUniqueParameterName(tableName, this.PropertyInfo.Name, dbCmdParams);
        }

        protected static string AddValuesToSqlClause(string sqlClause, string propertyName, string condition, string parameterName)
        {
            // Templates must already double any literal braces, because string.Format treats
            // single braces as placeholders or throws FormatException.
            return string.Format(CultureInfo.InvariantCulture, sqlClause, propertyName, condition, parameterName);
        }

        internal void AddJoinForXPropertyValuesTable(string mainTableAlias, IQueryDataInfo queryDataInfo, bool ignorePermissions, IInnovatorDatabase innovatorDatabase)
        {
            string foreignTableAlias = this.GetForeignTableAlias(mainTableAlias);

            // The join is added only once per alias. AppendFkTable below registers the alias in
            // FkTables, so later properties stored in the same table reuse that join.
            if (!queryDataInfo.FkTables.ContainsKey(foreignTableAlias))
            {
                string itemTypeIdRef;
                // An alias of a joined table maps to its own item type; otherwise the query's main
                // item type is used.
                if (!queryDataInfo.ItemTypeByFkTableAlias.TryGetValue(mainTableAlias, out var itemTypeInfo))
                {
                    itemTypeInfo = queryDataInfo.ItemType;
                }

                // For a polymorphic item type, the join refers to the ITEMTYPE column through
                // InstanceData, so the type id comes from each row. Otherwise the item type id is
                // inlined as a quoted literal.
                if (itemTypeInfo.ImplementationType == ImplementationType.Polymorphic)
                {
                    itemTypeIdRef = itemTypeInfo.InstanceData + ".ITEMTYPE";
                }
                else
                {
                    itemTypeIdRef = "'" + itemTypeInfo.Id + "'";
                }

                var securedFunctionParameters = new SecuredFunctionParameters(queryDataInfo.DbParamNmCanGet, queryDataInfo.DbParamNmCurIdentityList, queryDataInfo.DbParamNmCurIdentityListId, queryDataInfo.DbParamNmCurUserId, "NULL", queryDataInfo.DbParamNmEnvironmentAttributes);
                var joinClause = XProperties.GetXPropertyValuesJoinClause(mainTableAlias, foreignTableAlias, this.PropertyInfo.StorageTable, securedFunctionParameters, ignorePermissions, itemTypeIdRef, innovatorDatabase);

                queryDataInfo.AppendFkTable(foreignTableAlias, foreignTableAlias, itemTypeInfo);

                // The same join text is recorded in both JoinStatements and FromTables.
                queryDataInfo.JoinStatements.Add(joinClause);
                queryDataInfo.FromTables.Append(joinClause);
            }
        }

        protected internal virtual string FormSqlClause(IInnovatorDatabase innovatorDatabase, string tableName, string condition, string langCode, InnovatorDBCommandParameterCollection dbCmdParams, string sqlClause, string dbCmdParamName)
        {
            // GetForeignTableAlias is applied before GetPropertyName, so an extended property is
            // referenced through its storage-table alias rather than through the main table.
            return AddValuesToSqlClause(sqlClause, this.GetPropertyName(innovatorDatabase, this.GetForeignTableAlias(tableName), condition, langCode, dbCmdParams), this.GetSignByCondition(condition), dbCmdParamName);
        }

        protected virtual string BuildPropertyReference(IInnovatorDatabase innovatorDatabase, string tableName, string condition, string langCode, IQueryDataInfo queryDataInfo, bool ignorePermissions)
        {
            return GetPropertyName(innovatorDatabase, GetForeignTableAlias(tableName), condition, langCode, queryDataInfo.DbCommandParameters);
        }

        protected internal virtual string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator, string tableName, PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo)
        {
            // A federated property produces no clause and binds no parameter.
            if (this.PropertyInfo.IsFederated)
            {
                return string.Empty;
            }

            string result = string.Empty;
            bool paramRequired = true;

            // The value is converted before the branches, so like values are already escaped, and
            // the between and in branches read the same converted value.
            string paramValue = this.GetDbParamValue(innovatorDatabase, propertyCriteriaArgs.Condition, propertyCriteriaArgs.Value, queryDataInfo.DbCommandParameters)?.ToString();

            if (string.Equals(propertyCriteriaArgs.Condition, "eq", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(propertyCriteriaArgs.Condition, "ne", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(propertyCriteriaArgs.Condition, "lt", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(propertyCriteriaArgs.Condition, "le", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(propertyCriteriaArgs.Condition, "gt", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(propertyCriteriaArgs.Condition, "ge", StringComparison.OrdinalIgnoreCase)
                )
            {
                result = "{0} {1} {2} ";
            }
            else if ((string.Equals(propertyCriteriaArgs.Condition, "like", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(propertyCriteriaArgs.Condition, "not like", StringComparison.OrdinalIgnoreCase)
                )
            )
            {
                // ESCAPE '\' pairs with the backslash escaping done in GetDbParamValue.
                result = "{0} {1} {2} ESCAPE '\\'";
            }
            else if (string.Equals(propertyCriteriaArgs.Condition, "is", StringComparison.OrdinalIgnoreCase))
            {
                paramRequired = false;
                if (string.Equals(propertyCriteriaArgs.Value, "null", StringComparison.OrdinalIgnoreCase))
                {
                    // The value is written as a literal, so no parameter is bound; with sign IS
                    // the result reads "<column> IS null".
                    result = "{0} {1} null";
                }
                else if (string.Equals(propertyCriteriaArgs.Value, "not null", StringComparison.OrdinalIgnoreCase))
                {
                    result = "{0} {1} not null";
                }
                else
                {
                    // There is no options for preffered way to convert 'is' condition to sql.
                    // For example, we can use: 'is 0' => '0 = @p' or 'is 0' => '0 IS NULL',
                    // because both ways are valid in ASP. Have to implement own sql query convertor to resolve this problem. 
                    string int0Param = queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int0);
                    result =
                        $"{queryDataInfo.DbCommandParameters.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Int1)} = {int0Param}";
                }
            }
            else if (string.Equals(propertyCriteriaArgs.Condition, "is null", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(propertyCriteriaArgs.Condition, "exists", StringComparison.OrdinalIgnoreCase))
            {
                paramRequired = false;
                // For these conditions the sign itself carries the test and nothing follows it;
                // "exists" gets its sign from the helper.
                result = "{0} {1} ";
            }
            else if (string.Equals(propertyCriteriaArgs.Condition, "is not null", StringComparison.OrdinalIgnoreCase))
            {
                paramRequired = false;
                result = "{0} {1} ";
            }
            else if (string.Equals(propertyCriteriaArgs.Condition, "between", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyCriteriaArgs.Condition, "not between", StringComparison.OrdinalIgnoreCase))
            {
                paramRequired = false;
                // The bounds come from the converted value. Each gets its own parameter typed by
                // GetDbParamType, which for between is the property's data type, and each name is
                // taken after the previous Add so the two differ.
                string[] bounds = SplitBetweenValue(paramValue);
                InnovatorDataType boundType = this.GetDbParamType(propertyCriteriaArgs.Condition);
                string lowerBoundParameter = this.GetUniqueParamName(innovatorDatabase, tableName, queryDataInfo.DbCommandParameters);
                queryDataInfo.DbCommandParameters.Add(lowerBoundParameter, boundType, bounds[0]);
                string upperBoundParameter = this.GetUniqueParamName(innovatorDatabase, tableName, queryDataInfo.DbCommandParameters);
                queryDataInfo.DbCommandParameters.Add(upperBoundParameter, boundType, bounds[1]);
                result = "{0} {1} " + lowerBoundParameter + " AND " + upperBoundParameter;
            }
            else if (string.Equals(propertyCriteriaArgs.Condition, "in", StringComparison.OrdinalIgnoreCase) 
                || string.Equals(propertyCriteriaArgs.Condition, "not in", StringComparison.OrdinalIgnoreCase))
            {
                paramRequired = false;
                // The validated list is inlined into the template, and its braces are doubled so
                // the later string.Format keeps them literal.
                result = "{0} {1} " + whereClauseValidator.ValidateAndEscapeInCondition(paramValue).Replace("{", "{{").Replace("}", "}}");
            }

            // The helper may rewrite the template and change paramRequired. A condition matching
            // none of the branches above reaches it with an empty template.
            result = this.PropertyInfoHelper.ConvertCriteriaToSqlClause(result, propertyCriteriaArgs, ref paramRequired, this.PropertyInfo, innovatorDatabase, tableName, queryDataInfo);

            string propertyValueParameter = string.Empty;

            if (paramRequired)
            {
                propertyValueParameter = this.GetUniqueParamName(innovatorDatabase, tableName, queryDataInfo.DbCommandParameters);
                // This is the only place the single value parameter is bound. When no parameter is
                // needed, {2} is filled with an empty string.
                queryDataInfo.DbCommandParameters.Add(propertyValueParameter, this.GetDbParamType(propertyCriteriaArgs.Condition), paramValue);
            }

            return this.FormSqlClause(innovatorDatabase, tableName, propertyCriteriaArgs.Condition, propertyCriteriaArgs.LangCode, queryDataInfo.DbCommandParameters, result,
                                         propertyValueParameter);
        }

        /// <summary>
        /// Compares this property with referencedProperty on the referencedPropertyOwner alias
        /// instead of with a value. Only the six comparisons and like or not like are handled here;
        /// any other condition falls back to the value overload, which reads
        /// propertyCriteriaArgs.Value.
        /// </summary>
        protected internal virtual string ConvertCriteriaToSqlClause(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorDatabase innovatorDatabase, IWhereClauseValidator whereClauseValidator, string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs, IQueryDataInfo queryDataInfo, string referencedPropertyOwner, PropertyInfo referencedProperty)
        {
            if (this.PropertyInfo.IsFederated)
            {
                return string.Empty;
            }

            string result;
            bool paramRequired;

            if (string.Equals(propertyCriteriaArgs.Condition, "eq", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyCriteriaArgs.Condition, "ne", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyCriteriaArgs.Condition, "lt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyCriteriaArgs.Condition, "le", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyCriteriaArgs.Condition, "gt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(propertyCriteriaArgs.Condition, "ge", StringComparison.OrdinalIgnoreCase)
                )
            {
                result = "{0} {1} {2} ";
            }
            else if (string.Equals(propertyCriteriaArgs.Condition, "like", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(propertyCriteriaArgs.Condition, "not like", StringComparison.OrdinalIgnoreCase)
            )
            {
                // The {2} placeholder, later replaced by the referenced column, is wrapped by the
                // expression from InnovatorLikePatternToSqlExpression, so the other column stands
                // on the pattern side of LIKE.
                string likePatternExpression = new InnovatorLikePatternToSqlExpression("{2}").ToSql();
                result = "{0} {1} " + likePatternExpression + " ESCAPE '\\'";
            }
            else
            {
                return ConvertCriteriaToSqlClause(cacheItemType, cacheProperties, innovatorDatabase, whereClauseValidator, tableName, propertyCriteriaArgs, queryDataInfo);
            }

            // Both sides are columns, so no value parameter is bound.
            paramRequired = false;

            result = this.PropertyInfoHelper.ConvertCriteriaToSqlClause(result, propertyCriteriaArgs, ref paramRequired, this.PropertyInfo, innovatorDatabase, tableName, queryDataInfo);

            // The call above rewrites the template for this property; an extended referenced
            // property also gets the X-property rewrite, using its own owner alias.
            if (referencedProperty.IsExtended)
            {
                result = new XPropertyInfoHelper().ConvertCriteriaToSqlClause(result, propertyCriteriaArgs, ref paramRequired, referencedProperty, innovatorDatabase, referencedPropertyOwner, queryDataInfo);
            }

            // {2} comes from the referenced property's own builder, so a derived builder's
            // BuildPropertyReference applies to each side separately.
            return string.Format(CultureInfo.InvariantCulture, result, 
                this.BuildPropertyReference(innovatorDatabase, tableName, propertyCriteriaArgs.Condition, propertyCriteriaArgs.LangCode, queryDataInfo, propertyCriteriaArgs.IgnorePermissions),
                this.GetSignByCondition(propertyCriteriaArgs.Condition),
                referencedProperty.GetSqlQueryBuilderInstance().BuildPropertyReference(innovatorDatabase, referencedPropertyOwner, propertyCriteriaArgs.Condition, propertyCriteriaArgs.LangCode, queryDataInfo, propertyCriteriaArgs.IgnorePermissions));
        }

        protected internal virtual void PopulateQueryDataInfo(string mainTableAlias, string columnAlias, QueryDataInfo queryDataInfo, bool ignorePermissions,
            SelectedColumnInfo selectedColumnInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IErrorLookup errorLookup, IPermissions permissions)
        {
            // The helper runs before the column is chosen, so whatever it adds to queryDataInfo is
            // in place before the select entry.
            this.PropertyInfoHelper.ExtendPopulateQueryDataInfo(this.PropertyInfo, selectedColumnInfo, mainTableAlias, queryDataInfo, ignorePermissions, db);

            string tableName = this.GetForeignTableAlias(mainTableAlias);

            if (this.PropertyInfo.IsTranslation && this.PropertyInfo.LangIsDefault)
            {
                // Default-language translations get the language code appended: alias "name" with
                // LangCode "en" becomes "name_en", the same rule GetColumnAlias uses.
                columnAlias = columnAlias + "_" + this.PropertyInfo.LangCode;
            }

            string columnToSelect = this.PropertyInfoHelper.GetColumnToSelect(this.PropertyInfo, selectedColumnInfo, db.InnDatabase, tableName, queryDataInfo.DbCommandParameters);
            columnToSelect = columnToSelect + " AS " + db.InnDatabase.QuoteName(columnAlias);

            queryDataInfo.SelectList.Add(columnToSelect);
        }

        protected internal virtual void PopulateQueryDataInfo(string mainTableAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, SelectedColumnInfo selectedColumnInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IErrorLookup errorLookup, IPermissions permissions)
        {
            if (this.PropertyInfo.IsFederated)
            {
                return;
            }

            // The property name serves as the column alias.
            this.PopulateQueryDataInfo(mainTableAlias, this.PropertyInfo.Name, queryDataInfo, ignorePermissions, selectedColumnInfo, cacheItemType, cacheProperties, db, errorLookup, permissions);
        }

        private static string[] SplitBetweenValue(string value)
        {
            // A null value splits into one empty part and throws. The separator needs whitespace
            // on both sides and ignores case, so "10 AND 20" gives two parts, while "10and20" or
            // "1 and 2 and 3" throw InvalidOperationException.
            string[] bounds = Regex.Split(value ?? string.Empty, @"\s+and\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (bounds.Length != 2)
            {
                throw new InvalidOperationException();
            }

            for (int i = 0; i < bounds.Length; i++)
            {
                string bound = bounds[i].Trim();
                // A bound wrapped in single quotes is unwrapped and its doubled quotes are undone:
                // "'b''c'" becomes "b'c". An unquoted bound is only trimmed.
                if (bound.Length >= 2 && bound[0] == '\'' && bound[bound.Length - 1] == '\'')
                {
                    bound = bound.Substring(1, bound.Length - 2).Replace("''", "'");
                }

                bounds[i] = bound;
            }

            return bounds;
        }

        internal string GetColumnAlias(string columnName)
        {
            // Falls back to the property name when columnName is null or empty.
            var columnAlias = !string.IsNullOrEmpty(columnName) ? columnName : this.PropertyInfo.Name;
            if (this.PropertyInfo.IsTranslation && this.PropertyInfo.LangIsDefault)
            {
                columnAlias = columnAlias + "_" + this.PropertyInfo.LangCode;
            }

            return columnAlias;
        }

        /// <summary>
        /// Member names are the normalized condition strings that GetSignByCondition matches. The
        /// declaration order fixes the numbers TryParse also accepts, from eq as 0 to not_between
        /// as 14.
        /// </summary>
        private enum ConditionType
        {
            eq,
            ne,
            lt,
            le,
            gt,
            ge,
            @in,
            not_in,
            @is,
            like,
            not_like,
            is_null,
            is_not_null,
            between,
            not_between
        }
    }
}
