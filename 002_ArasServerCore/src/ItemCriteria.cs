using Veracode.Attributes;

namespace Aras.Server.Core
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Abstractions.Internal;
using Aras.Server.Core.ItemAnalysis;

/// <summary>
/// Describes criteria, that is used for finding or describe result of query execution.
/// </summary>
internal class ItemCriteria
{
    private readonly IErrorLookup _errorLookup;
    private string _columnName;
    private string _escapedColumnName;
    private string _paramName;
    private ItemCriteriaCondition _criteriaCondition = ItemCriteriaCondition.Equal;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on exception types.</param>
    private ItemCriteria(IErrorLookup errorLookup)
    {
        _errorLookup = errorLookup;
    }

    /// <summary>
    /// Set criteria condition.
    /// </summary>
    /// <param name="criteriaCondition">Criteria condition.</param>
    internal void SetCriteriaCondition(ItemCriteriaCondition criteriaCondition)
    {
        _criteriaCondition = criteriaCondition;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCriteria"/> class.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on
    /// exception types.</param>
    /// <param name="item">Item.</param>
    internal ItemCriteria(IErrorLookup errorLookup, XmlElement item)
        : this(errorLookup, item.GetAttribute("id"), toIList(item.GetAttribute("idlist")), item.GetAttribute("where"))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCriteria"/> class.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on
    /// exception types.</param>
    /// <param name="columnName">Column name.</param>
    /// <param name="item">Item.</param>
    internal ItemCriteria(IErrorLookup errorLookup, string columnName, XmlElement item)
        : this(errorLookup, item.GetAttribute("id"), toIList(item.GetAttribute("idlist")), item.GetAttribute("where"))
    {
        // The column is set after the chained constructor has already classified the criteria,
        // which does not depend on the column.
        ColumnName = columnName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCriteria"/> class.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on
    /// exception types.</param>
    /// <param name="columnName">Column name.</param>
    /// <param name="idlist">Id list.</param>
    internal ItemCriteria(IErrorLookup errorLookup, string columnName, IList<string> idlist)
        : this(errorLookup, idlist)
    {
        ColumnName = columnName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCriteria"/> class.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on
    /// exception types.</param>
    /// <param name="columnName">Column name.</param>
    /// <param name="idlist">Id list.</param>
    internal ItemCriteria(IErrorLookup errorLookup, string columnName, IEnumerable<string> idlist)
        : this(errorLookup, idlist?.ToList())
    {
        ColumnName = columnName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCriteria"/> class. Represents a single id criteria.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on
    /// exception types.</param>
    /// <param name="columnName">Column name.</param>
    /// <param name="id">Id.</param>
    internal ItemCriteria(IErrorLookup errorLookup, string columnName, string id) : this(errorLookup)
    {
        ColumnName = columnName;
        // Null is reported as a missing criteria here, while an empty id passes this check and
        // then reaches Initialize, which throws MissingCriteriaException.
        throwIfInvalid(errorLookup, id);
        Initialize(id, null, null);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCriteria"/> class. Represents an idlist criteria.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on
    /// exception types.</param>
    /// <param name="idlist">Id list.</param>
    internal ItemCriteria(IErrorLookup errorLookup, IList<string> idlist) : this(errorLookup)
    {
        throwIfInvalid(errorLookup, idlist);
        // A one-element list is treated as a single id, so it gets the "@id" parameter and "="
        // rather than a table of ids with IN.
        var id = idlist.Count == 1 ? idlist[0] : null;
        var currentIdlist = idlist.Count == 1 ? null : idlist;
        Initialize(id, currentIdlist, null);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCriteria"/> class. Represents a "where" criteria.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on
    /// exception types.</param>
    /// <param name="id">Id.</param>
    /// <param name="idlist">Id list.</param>
    /// <param name="where">Where clause.</param>
    private ItemCriteria(IErrorLookup errorLookup, string id, IList<string> idlist, string where)
        : this(errorLookup)
    {
        Initialize(id, idlist, where);
    }

    /// <summary>
    /// Sets column name. Can be <code>null</code>.
    /// </summary>
    internal string ColumnName
    {
        set
        {
            _columnName = value;
            // The escaped form is built once, when the name is set; null or empty is kept as it
            // is, so SqlClause then omits the column and operator.
            _escapedColumnName = string.IsNullOrEmpty(value) ? value : escapeColumnName(value);
        }
    }

    /// <summary>
    /// Gets the type of the SQL query parameter to be added.
    /// Only relevant if the criteria represents an Id or an idlist referring to an Id of child items.
    /// </summary>
    internal InnovatorDataType ParamType { get; private set; }

    /// <summary>
    /// Gets or sets the name of the SQL query parameter to be added.
    /// May be null, empty or white space.
    /// </summary>
    internal string ParamName
    {
        get => _paramName;
        // The setter passes every name through GetValidParamName, but Initialize assigns
        // _paramName directly and skips that step.
        set => _paramName = InnovatorDatabase.GetValidParamName(value);
    }

    /// <summary>
    /// Gets the value of the SQL query parameter to be added.
    /// </summary>
    internal string ParamValue { get; private set; }

    /// <summary>
    /// Gets the type of the criteria.
    /// </summary>
    internal ItemCriteriaType CriteriaType { get; private set; }

    /// <summary>
    /// Gets the value of the criteria.
    /// </summary>
    internal string CriteriaValue { get; private set; }

    /// <summary>
    /// Gets the SQL clause corresponding to this instance.
    /// </summary>
    internal string SqlClause
    {
        get
        {
            var clause = string.Empty;

            switch (CriteriaType)
            {
                case ItemCriteriaType.Id:
                    // Without a column name, only the parameter is returned, for example "@id", so
                    // the caller supplies the left side.
                    if (!string.IsNullOrEmpty(_escapedColumnName))
                    {
                        clause = _escapedColumnName + GetSqlOperatorBasedOnCondition();
                    }

                    clause += ParamName;
                    break;
                case ItemCriteriaType.Idlist:
                    if (!string.IsNullOrEmpty(_escapedColumnName))
                    {
                        clause = _escapedColumnName + GetSqlOperatorBasedOnCondition();
                    }

                    // GenerateTableOfIDs turns the comma-separated "@idlist" value into rows, so
                    // the list is passed as one parameter and never inlined.
                    clause +=
                        "(SELECT [ID] FROM   [innovator].[GenerateTableOfIDs]( " + ParamName +
                        " ))"; //Extra spaces are necessary to compare for equality in unit tests.
                    break;
                default:
                    // For a where criteria, the clause is the validated where text itself.
                    clause = ParamValue;
                    break;
            }

            return clause;
        }
    }

    /// <summary>
    /// Returns Sql compatible operator based on criteria condition.
    /// </summary>
    /// <returns>
    /// Condition operator.
    /// </returns>
    private string GetSqlOperatorBasedOnCondition()
    {
        string operatorSql;
        switch (CriteriaType)
        {
            case ItemCriteriaType.Id:
                // Any condition other than Equal is taken as not-equal here and as NOT IN below.
                operatorSql = _criteriaCondition == ItemCriteriaCondition.Equal ? " = " : " != ";
                break;
            case ItemCriteriaType.Idlist:
                operatorSql = _criteriaCondition == ItemCriteriaCondition.Equal ? " IN " : " NOT IN ";
                break;
            default:
                operatorSql = string.Empty;
                break;
        }

        return operatorSql;
    }

    /// <summary>
    /// Sanitizes and escapes SQL column names. Allows period-delimited column qualifiers/prefixes (schema names).
    /// </summary>
    /// <param name="columnName">The raw column name. May be schema-qualified.</param>
    /// <returns>A SQL-safe qualified name, e.g. [schema].[innovator].[special_note_template].[ITEM_NUMBER].</returns>
    [SqlQueryCleanser()]
    private static string escapeColumnName(string columnName)
    {
        const char period = '.';
        const string squareBracket = "]";
        const string escapedSquareBracket = "]]";

        // Splitting into parts and treating each separately for escaping.
        string[] columnNameSplit = columnName.Split(period);
        for (int i = 0; i < columnNameSplit.Length; i++)
        {
            // Only spaces are trimmed, so tabs and other whitespace stay inside the name and end
            // up between the brackets.
            string namePart = columnNameSplit[i].Trim(' '); // Intentionally not using TrimWhitespace ext here.

            if (string.IsNullOrEmpty(namePart))
            {
                // An empty part rejects names such as "a..b", ".a" or "a.", so no qualified name
                // comes out with an empty segment.
                throw new ArgumentException("Invalid format of database object name.");
            }

            // A part that is already bracketed loses exactly one outer pair and is then escaped
            // again, so "[x]" and "x" both yield [x].
            if (namePart.StartsWith("[", StringComparison.Ordinal) && namePart.EndsWith("]", StringComparison.Ordinal))
            {
                // Do not use string.Trim(char[]) here, make sure only one set of brackets is removed.
                namePart = namePart.Substring(1, namePart.Length - 2);
            }

            // Doubling every closing bracket keeps the part inside its delimiters; for example,
            // "a]b" becomes [a]]b] and cannot close the identifier early.
            columnNameSplit[i] = ("[" + namePart.Replace(squareBracket, escapedSquareBracket) + "]");
        }

        return string.Join(period, columnNameSplit);
    }

    /// <summary>
    /// Is criteria corresponds to "=" condition for Id or Idlist
    /// in provided columnName.
    /// </summary>
    /// <param name="columnName">Column name.</param>
    /// <returns>
    /// Is criteria corresponds to "=" condition for Id or Idlist.
    /// </returns>
    internal bool IsIdOrIdlistEqualCriteriaForColumn(string columnName)
    {
        // Only Equal conditions on id or idlist match; the column comparison ignores case and uses
        // the raw, unescaped name.
        if (_criteriaCondition == ItemCriteriaCondition.Equal)
        {
            if (CriteriaType == ItemCriteriaType.Id || CriteriaType == ItemCriteriaType.Idlist)
            {
                return string.Equals(_columnName, columnName, StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    /// <summary>
    /// Initializes.
    /// </summary>
    /// <param name="id">Id.</param>
    /// <param name="idlist">Id list.</param>
    /// <param name="where">Where clause.</param>
    private void Initialize(string id, IList<string> idlist, string where)
    {
        // A null list and an empty list both count as no list, so an empty idlist falls through to
        // the id or where checks.
        var empty = idlist == null || idlist.Count == 0;
        var found = false;
        if (!string.IsNullOrEmpty(id))
        {
            found = true;
            CriteriaType = ItemCriteriaType.Id;
        }

        // Exactly one of id, idlist and where must be given: two or more throw
        // AmbiguousCriteriaException, and none throws MissingCriteriaException.
        if (found)
        {
            if (!empty)
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(AmbiguousCriteriaException));
            }
        }
        else if (!empty)
        {
            found = true;
            CriteriaType = ItemCriteriaType.Idlist;
        }

        if (found)
        {
            if (!string.IsNullOrEmpty(where))
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(AmbiguousCriteriaException));
            }
        }
        else if (string.IsNullOrEmpty(where))
        {
            throw ServerExceptionFactory.Create(_errorLookup, typeof(MissingCriteriaException));
        }
        else
        {
            CriteriaType = ItemCriteriaType.Where;
            // The where text is validated and escaped here, and SqlClause later returns this
            // escaped value as it is, so no parameter is added for a where criteria.
            ParamValue = new WhereClauseValidator(_errorLookup).ValidateAndEscapeWhereClause(where);
        }

        // The type set above picks the branch, so an ambiguous or missing input has already thrown
        // before this point.
        switch (CriteriaType)
        {
            case ItemCriteriaType.Id:
                InitializeId(id);
                break;
            case ItemCriteriaType.Idlist:
                InitializeIdlist(idlist);
                break;
            default:
                // A where criteria never carries a parameter, and the raw where text is kept as
                // the criteria value.
                _paramName = string.Empty;
                CriteriaValue = where;
                break;
        }
    }

    /// <summary>
    /// Initializes  for single Id.
    /// </summary>
    /// <param name="id">Id.</param>
    private void InitializeId(string id)
    {
        var validId = GuidModuleInternal.GetValidId(id, true);
        _paramName = "@id";
        ParamValue = validId;
        CriteriaType = ItemCriteriaType.Id;
        CriteriaValue = validId;
        ParamType = InnovatorDataType.item_;
    }

    /// <summary>
    /// Initializes for idlist.
    /// </summary>
    /// <param name="idlist">Id list.</param>
    private void InitializeIdlist(IList<string> idlist)
    {
        // A non-standard list is rejected as a whole; the message quotes the joined ids.
        if (GuidModuleInternal.IsIdListStandard(idlist))
        {
            // This guard matters for the XML path, where a single "idlist" entry reaches this
            // method without going through the list constructor.
            if (idlist.Count > 1)
            {
                _paramName = "@idlist";
                ParamType = InnovatorDataType.text_;
                CriteriaType = ItemCriteriaType.Idlist;
                // The ids are joined with commas before validation, so the parameter value is one
                // comma-separated string rather than a list.
                var validIdlist = GuidModuleInternal.GetValidIdList(string.Join(",", idlist), true);
                CriteriaValue = validIdlist;
                ParamValue = validIdlist;
            }
            else
            {
                InitializeId(idlist[0]);
            }
        }
        else
        {
            throw new ArgumentException("\"" + string.Join(",", idlist) + "\" is not a valid idlist");
        }
    }

    /// <summary>
    /// Throws ServerException MissingCriteriaException if id is not defined and GuidModule.IsIdValid(String) returns
    /// false.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on exception types.</param>
    /// <param name="idlist">Id list.</param>
    private static void throwIfInvalid(IErrorLookup errorLookup, IList<string> idlist)
    {
        if (idlist == null)
        {
            throw ServerExceptionFactory.Create(errorLookup, typeof(MissingCriteriaException));
        }

        if (idlist.Count == 0)
        {
            // An empty list throws an ArgumentException here, not the missing-criteria server
            // exception that null produces.
            throw new ArgumentException("idlist cannot be empty");
        }

        if (idlist.Count == 1)
        {
            // Only a single id is checked here; longer lists are checked later by
            // IsIdListStandard.
            GuidModule.IsIdValid(idlist[0], true);
        }
    }

    /// <summary>
    /// Throws ServerException MissingCriteriaException if id is not defined and GuidModule.IsIdValid(String) returns
    /// false.
    /// </summary>
    /// <param name="errorLookup">Resource manager that can lookup error messages based on exception types.</param>
    /// <param name="id">Item's id.</param>
    private static void throwIfInvalid(IErrorLookup errorLookup, string id)
    {
        if (id == null)
        {
            throw ServerExceptionFactory.Create(errorLookup, typeof(MissingCriteriaException));
        }

        GuidModule.IsIdValid(id, true);
    }

    /// <summary>
    /// Converts a comma-delimited id list string to a list of ids
    /// </summary>
    /// <param name="idlist">A comma-delimited id list string</param>
    /// <returns>A list of ids</returns>
    private static IList<string> toIList(string idlist)
    {
        // A missing or empty attribute gives null, which Initialize treats as no list.
        if (string.IsNullOrEmpty(idlist))
        {
            return null;
        }

        // The pieces are not trimmed, so spaces after commas remain part of each id.
        return idlist.Split(',');
    }
}
}
