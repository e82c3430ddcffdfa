/*
 * Builds the text of a SQL SELECT statement from fragments collected in four lists, written in
 * SELECT, FROM, WHERE, GROUP BY order by GetResult. Each Add method appends its fragment as given,
 * with no validation beyond the checks in GetResult. Adding another builder as a FROM source
 * renders it at once and turns the whole FROM clause into a bracketed derived table. That derived
 * table then needs an alias from SetAliasForFromStatements before GetResult is called. Clear
 * empties the lists and restores the bracket flag and the AND joiner so the builder can be reused.
 */
using System.Collections.Generic;
using System.Text;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class SelectQueryBuilder
    {
        /// <summary>
        /// Set only by AddFrom(SelectQueryBuilder) and reset only by Clear; once it is set, every
        /// FROM entry, including plain string ones, is wrapped in a single pair of brackets.
        /// </summary>
        private bool _useBracketsForFromStatements;
        private readonly List<string> _selectStatements;
        private readonly List<string> _fromStatements;
        private readonly List<string> _whereStatements;
        private readonly List<string> _groupStatements;
        private readonly IErrorLookup _errorLookup;

        internal IReadOnlyCollection<string> SelectStatements => _selectStatements;

        internal IReadOnlyCollection<string> FromStatements => _fromStatements;

        internal IReadOnlyCollection<string> WhereStatements => _whereStatements;

        internal IReadOnlyCollection<string> GroupStatements => _groupStatements;

        internal string FromStatementsAlias { get; private set; }

        /// <summary>
        /// Word placed between WHERE fragments; it defaults to AND, and setting it to OR makes the
        /// fragments alternatives.
        /// </summary>
        internal string ConditionBetweenWhereStatements { get; set; }

        internal SelectQueryBuilder(IErrorLookup errorLookup)
        {
            _selectStatements = new List<string>();
            _fromStatements = new List<string>();
            _whereStatements = new List<string>();
            _groupStatements = new List<string>();
            _useBracketsForFromStatements = false;
            _errorLookup = errorLookup;
            ConditionBetweenWhereStatements = "AND";
        }

        internal void AddSelect(string selectClause)
        {
            _selectStatements.Add(selectClause);
        }
        internal void AddFrom(string selectClause)
        {
            _fromStatements.Add(selectClause);
        }
        internal void AddWhere(string whereClause)
        {
            _whereStatements.Add(whereClause);
        }
        /// <summary>
        /// The sub-query text is captured now, so later changes to subQuery do not appear here; an
        /// invalid sub-builder throws from its own GetResult.
        /// </summary>
        internal void AddFrom(SelectQueryBuilder subQuery)
        {
            _useBracketsForFromStatements = true;
            _fromStatements.Add(subQuery.GetResult());
        }
        internal void AddGroupBy(string groupByClause)
        {
            _groupStatements.Add(groupByClause);
        }

        internal void SetAliasForFromStatements(string alias)
        {
            FromStatementsAlias = alias;
        }

        internal string GetResult()
        {
            // Fails when no column is selected, or when the FROM clause is bracketed but has no
            // alias, since a derived table needs a name.
            if (SelectStatements.Count == 0
                || _useBracketsForFromStatements && string.IsNullOrEmpty(FromStatementsAlias))
            {
                throw new InnovatorServerException(_errorLookup.Lookup("xPxC_InvalidSelectQuery"));
            }

            var result = new StringBuilder();
            // Each keyword and each clause goes on its own line.
            result.AppendWindowsLine("SELECT");
            result.AppendWindowsLine(GetSelectClause());

            if (FromStatements.Count > 0)
            {
                result.AppendWindowsLine("FROM");
                result.AppendWindowsLine(GetFromClause());
            }

            if (WhereStatements.Count > 0)
            {
                result.AppendWindowsLine("WHERE");
                result.AppendWindowsLine(GetWhereClause());
            }

            if (GroupStatements.Count > 0)
            {
                result.AppendWindowsLine("GROUP BY");
                result.AppendWindowsLine(GetGroupByClause());
            }

            return result.ToString();
        }

        private string GetSelectClause()
        {
            // For example, ["a","b"] becomes "\ta,\n\tb", one column per line.
            return "\t" + string.Join(",\n\t", SelectStatements);
        }
        private string GetFromClause()
        {
            // Entries are separated only by a newline and tab, with no comma, so any comma or JOIN
            // between sources has to be part of the fragments.
            var result = "\t" + string.Join("\n\t", FromStatements);

            if (_useBracketsForFromStatements)
            {
                // With the single entry "sub" and alias "t", this gives "(\n\tsub\n) as t".
                result = "(\n" + result + "\n) as " + FromStatementsAlias;
            }

            return result;
        }
        private string GetWhereClause()
        {
            // For ["x=1","y=2"] with AND, this gives "\t(x=1)\n\tAND (y=2)". Each fragment is
            // bracketed so that an OR inside it cannot mix with the joiner.
            return "\t(" + string.Join(")\n\t" + ConditionBetweenWhereStatements + " (", WhereStatements) + ")";
        }
        private string GetGroupByClause()
        {
            // Items are joined by a comma and a tab on one line; for example, ["a","b"] gives
            // "\ta,\tb".
            return "\t" + string.Join(",\t", GroupStatements);
        }

        public void Clear()
        {
            _selectStatements.Clear();
            _fromStatements.Clear();
            _whereStatements.Clear();
            _groupStatements.Clear();
            _useBracketsForFromStatements = false;
            ConditionBetweenWhereStatements = "AND";
        }
    }
}
