/*
 * Emits the column reference for a boolean property wrapped in the database's null-substitution
 * function, so a NULL column is compared as the Bool0 constant parameter instead of as NULL.
 */
using System;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class BooleanPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        internal BooleanPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo)
            : base(propertyInfo)
        { }

        internal override string GetPropertyName(IInnovatorDatabase innovatorDatabase, string tableName, string condition, String languageCode, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            // The constant is taken from the shared command parameters, so it is bound rather than
            // written into the SQL text.
            var dbParamBool = dbCmdParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Bool0);
            return innovatorDatabase.sqlNull() + "("
                    + innovatorDatabase.QuoteName(tableName) + "." + innovatorDatabase.QuoteName(this.PropertyInfo.Name) + ", "
                    + dbParamBool + ") ";
        }
    }
}
