/*
 * Regenerates the SQL Server table-valued function innovator.ParseEnvironmentAttributes from the
 * attributes in the context, then runs the ALTER FUNCTION statement against the database. Each
 * attribute becomes one column. The column is read from the @env_attrs XML by an XPath, cast to an
 * XML schema type and converted to a SQL type. With no attributes the body is a query that returns
 * no rows, so the function still has a valid definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class ChangeParseEnvironmentAttributesFunctionCommand : ICommand<PolicyEnvironmentAttributeParserContext>
    {
        private const string EnvironmentAttributeParserSqlTemplate = @"ALTER FUNCTION [innovator].[ParseEnvironmentAttributes]
(
	@env_attrs XML
)
RETURNS TABLE
AS
RETURN
(
	{0}
)";

        /// <summary>
        /// WHERE 1 = 0 keeps a one-column result shape while returning no rows, since a SELECT with
        /// no projection list would not compile.
        /// </summary>
        private const string EmptyResultFunctionBody = "SELECT 1 AS [1] WHERE 1 = 0";

        private readonly IDatabase _database;

        public ChangeParseEnvironmentAttributesFunctionCommand(IDatabase database)
        {
            _database = database;
        }

        public void Execute(PolicyEnvironmentAttributeParserContext context)
        {
            if (context == null)
            {
                throw new System.ArgumentNullException(nameof(context));
            }

            var attributes = context.Attributes;

            // The body is fully built before ExecuteSQL runs. An unsupported attribute type
            // therefore throws before the function is altered.
            var functionBody = attributes.Any() ? GenerateParseEnvironmentAttributesBody(attributes) : EmptyResultFunctionBody;

            var alterTableSql = string.Format(CultureInfo.InvariantCulture, EnvironmentAttributeParserSqlTemplate, functionBody);

            _database.InnDatabase.ExecuteSQL(alterTableSql);
        }

        /// <summary>
        /// Produces one value() projection per attribute, joined by a line break, tab and comma
        /// into a single SELECT. String attributes use NVARCHAR(MAX) rather than the type
        /// GetSQLType would give. Other types take their SQL type from GetSQLType, and each column
        /// is named by the quoted attribute name.
        /// </summary>
        private string GenerateParseEnvironmentAttributesBody(IEnumerable<EnvironmentAttributeInfo> attributes)
        {
            var xmlProjections = attributes.Select(a => (XPath: CreateSelectEnvironmentAttributeValueXPath(a)
                                                              , Type: a.Type == InnovatorDataType.string_ ? "NVARCHAR(MAX)" : _database.InnDatabase.GetSQLType(a.Type)
                                                              , ColumnName: _database.InnDatabase.QuoteName(a.Name)))
                                            .Select(static a => FormattableString.Invariant($"@env_attrs.value('{a.XPath}', '{a.Type}') {a.ColumnName}"));

            var selectSql = string.Join("\r\n\t,", xmlProjections);

            return FormattableString.Invariant($"SELECT {selectSql}");
        }

        /// <summary>
        /// The [1] picks the first Attr element whose name attribute matches. The escaped name
        /// prevents a quote in it from ending the XPath literal early.
        /// </summary>
        private static string CreateSelectEnvironmentAttributeValueXPath(EnvironmentAttributeInfo attribute)
        {
            var environmentAttributeName = SqlQueryHelper.EscapeString(attribute.Name);
            var environmentAttributeType = GetXmlSchemaType(attribute.Type);

            return FormattableString.Invariant($"(/EnvAttrs/Attr[@name=\"{environmentAttributeName}\"])[1] cast as {environmentAttributeType}");
        }

        /// <summary>
        /// Only integer, string and item types are supported, and any other type throws
        /// InvalidOperationException. The trailing ? in each schema type allows an empty sequence,
        /// so a missing Attr element gives NULL instead of an error.
        /// </summary>
        private static string GetXmlSchemaType(InnovatorDataType innovatorDataType)
        {
            return innovatorDataType switch
            {
                InnovatorDataType.integer_ => "xs:integer?",
                InnovatorDataType.string_ or InnovatorDataType.item_ => "xs:string?",
                _ => throw new System.InvalidOperationException(),
            };
        }
    }
}
