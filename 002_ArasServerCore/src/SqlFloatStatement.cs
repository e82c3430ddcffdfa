/*
 * Holds a SQL clause fragment and its join fragment as two strings that grow by concatenation
 * through Append. GetDefaultClause gives null for AML mode and an empty string for every other
 * mode.
 */
namespace Aras.Server.Core
{
    internal class SqlFloatStatement
    {
        internal SqlFloatStatement(string clause, string joins)
        {
            Clause = clause;
            Joins = joins;
        }
        internal SqlFloatStatement()
        {
            Clause = string.Empty;
            Joins = string.Empty;
        }
        internal static string GetDefaultClause(FloatMode mode)
        {
            return mode == FloatMode.AML ? null : string.Empty;
        }
        internal string Clause { get; set; }
        internal string Joins { get; set; }
        internal void Append(SqlFloatStatement value)
        {
            // Appends both fragments in step, so the clauses and their joins keep the same order
            // of contributions.
            Clause += value.Clause;
            Joins += value.Joins;
        }
    }
}
