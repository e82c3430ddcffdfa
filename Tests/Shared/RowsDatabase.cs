using System.Data;
using System.Xml;
using Aras.Server.Core;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Shared;

/// <summary>
/// A database that answers each query with the rows a function picks for its text, and opens no
/// connection; every update changes one row. Like SQL Server it refuses a parameter name given twice.
/// </summary>
internal sealed class RowsDatabase(Func<string, InnovatorDataSet> answer) : InnovatorSQLServerDatabase(Connection())
{
    /// <summary>Answers every query with the same rows.</summary>
    internal RowsDatabase(string[] columns, params object[][] rows) : this(_ => Rows(columns, rows))
    {
    }

    internal static InnovatorDataSet Rows(string[] columns, params object[][] rows)
    {
        var table = new DataTable();
        foreach (string column in columns)
        {
            table.Columns.Add(column, typeof(string));
        }

        foreach (object[] row in rows)
        {
            table.Rows.Add(row);
        }

        var dataSet = new DataSet();
        dataSet.Tables.Add(table);
        return new InnovatorDataSet(dataSet);
    }

    private static XmlElement Connection()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<DB-Connection database='InnovatorSolutions' regular_connection_string='Data Source=none' dbo_connection_string='Data Source=none'/>");
        return doc.DocumentElement!;
    }

    internal IDatabase AsDatabase() => Fake.Of<IDatabase>((m, a) => m.Name == "get_InnDatabase" ? this : throw new NotSupportedException(m.Name));

    internal override InnovatorDBCommand CreateCommand(string cmdText, CommandType commandType, InnovatorDBCommandParameterCollection cmdParams) =>
        cmdParams.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } twice
            ? throw new InvalidOperationException($"The variable name '{twice.Key}' has already been declared.")
            : new Command(cmdText, answer);

    private sealed class Command(string text, Func<string, InnovatorDataSet> answer) : InnovatorDBCommand
    {
        internal override InnovatorDataSet ExecuteReader() => answer(text);
        internal override int ExecuteUpdater() => 1;
    }
}
