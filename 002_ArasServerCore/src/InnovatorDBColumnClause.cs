using System;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core
{
    /// <summary>
    /// Class represents database SQL column clause, with associated parameters. 
    /// </summary>
    internal sealed class InnovatorDBColumnClause
    {
        /// <summary>
        /// Column name.
        /// </summary>
        internal String ColumnName;

        /// <summary>
        /// SQL clause.
        /// </summary>
        internal String SQLClause;

        /// <summary>
        /// SQL clause parameters.
        /// </summary>
        internal InnovatorDBCommandParameterCollection SQLClauseParameters;

        /// <summary>
        /// All three arguments are required: empty strings and a null parameter collection are
        /// rejected up front.
        /// </summary>
        [ExcludeFromCodeCoverage] //Structure and initialization check that will remain unchanged for a long time
        internal InnovatorDBColumnClause(String columnName, String sqlClause, InnovatorDBCommandParameterCollection sqlClauseParameters)
        {
            if (String.IsNullOrEmpty(columnName) ||
                String.IsNullOrEmpty(sqlClause) ||
                sqlClauseParameters == null)
            {
                throw new ArgumentException("InnovatorDBColumnClause constructor arguments.");
            }

            ColumnName = columnName;
            SQLClause = sqlClause;
            SQLClauseParameters = sqlClauseParameters;
        }
    }
}
