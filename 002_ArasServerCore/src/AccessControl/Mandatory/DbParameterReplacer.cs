/*
 * Builds a literal SQL clause by substituting each command parameter's name with a SQL literal for
 * its value. Decimals are cast using the precision and scale of the supplied property, strings and
 * item values become escaped Unicode string literals, and all other types go through the
 * database's generic cast.
 */
using Aras.Server.Core.DBClasses;
using System;
using System.Runtime.CompilerServices;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class DbParameterReplacer
    {
        private readonly InnovatorDatabase _database;
        public DbParameterReplacer(InnovatorDatabase database)
        {
            _database = database;
        }

        public string Replace(string sqlClause, InnovatorDBCommandParameterCollection parameters, PropertyInfo propertyInfo)
        {
            var result = sqlClause;
            // Parameters are substituted in collection order, and each replacement works on the
            // output of the one before it.
            for (var key = 0; key < parameters.Count; key++)
            {
                InnovatorDBCommandParameter parameter = parameters[key];
                string replacement;
                switch (parameter.DataType)
                {
                    case InnovatorDataType.decimal_:
                        // Only decimals use propertyInfo, so its precision and scale shape the
                        // cast literal for every decimal parameter in the clause.
                        replacement = _database.sqlCast(parameter.Value.ToString(), parameter.DataType, null, propertyInfo.Prec, propertyInfo.Scale);
                        break;
                    case InnovatorDataType.item_:
                    case InnovatorDataType.string_:
                        // The value is escaped, wrapped in quotes and given an N prefix, so it is
                        // emitted as a Unicode string literal.
                        replacement = FormattableString.Invariant($"N'{SqlQueryHelper.EscapeString(parameter.Value.ToString())}'");
                        break;
                    default:
                        replacement = _database.sqlCast(parameter.Value.ToString(), parameter.DataType);
                        break;
                }

                // String.Replace substitutes every occurrence of the parameter name in the clause,
                // not just the first.
                result = result.Replace(parameter.Name, replacement);
            }

            return result;
        }
    }
}
