/*
 * Turns mandatory access policy conditions, written as condition XML, into T-SQL text, and checks
 * both that text and the errors for bad input. Condition wraps the XML in a query definition that
 * names CurrentItem and CurrentUser. Parser builds the parser over caches backed by DispatchProxy.
 * Sql parses the condition, walks the expression with the SQL generator and prints the result with
 * a ScriptDom script generator. Every proxy answers from the Types table or throws
 * NotSupportedException for members it does not handle.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Reflection;
using System.Security;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.Mandatory;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;
using PropertyInfo = Aras.Server.Core.PropertyInfo;

namespace Aras.Tests.QueryBuilder;

/// <summary>
/// A mandatory access policy condition goes through the project's MacConditionParser and
/// SqlScriptDomExpressionGenerator; the caches are stand-ins made with DispatchProxy.
/// </summary>
public class MacConditionSqlTests
{
    /// <summary>
    /// Property names and types reported by the proxied caches; both handlers index this table, so
    /// a name missing from it makes the indexer throw KeyNotFoundException inside the handler.
    /// </summary>
    internal static readonly Dictionary<string, InnovatorDataType> Types = new()
    {
        ["classification"] = InnovatorDataType.string_,
        ["name"] = InnovatorDataType.string_,
        ["sort_order"] = InnovatorDataType.integer_,
        ["login_name"] = InnovatorDataType.string_,
    };

    /// <summary>
    /// Hands every interface call to a single delegate; until a handler is set, any call throws
    /// NotSupportedException naming the method.
    /// </summary>
    public class Fake : DispatchProxy
    {
        private Func<MethodInfo, object?[]?, object?> _handler = (m, a) => throw new NotSupportedException(m.Name);

        protected override object? Invoke(MethodInfo? method, object?[]? args) => _handler(method!, args);

        /// <summary>
        /// Create returns the proxy typed as T, and the cast through object reaches the Fake
        /// instance so the handler can be set before the proxy is used; the handler receives the
        /// MethodInfo and the raw argument array.
        /// </summary>
        internal static T Of<T>(Func<MethodInfo, object?[]?, object?> handler) where T : class
        {
            var proxy = Create<T, Fake>();
            ((Fake)(object)proxy)._handler = handler;
            return proxy;
        }
    }

    /// <summary>
    /// Answers the two property lookups: the full list built from Types, and a single property
    /// whose name is the second argument; any other member throws.
    /// </summary>
    internal static readonly ICacheProperties Properties = Fake.Of<ICacheProperties>((m, a) => m.Name switch
    {
        "GetPropertiesList" => new PropertiesList(Types.Keys.Select(n => new PropertyInfo(id: n, name: n, dataType: Types[n])).ToList()),
        "GetPropertyInfo" => new PropertyInfo(name: (string)a![1]!, dataType: Types[(string)a[1]!]),
        _ => throw new NotSupportedException(m.Name),
    });

    /// <summary>
    /// Returns the first argument, the error key, unchanged, so tests can compare reported errors
    /// against keys such as mp_UnsupportedWord.
    /// </summary>
    internal static readonly IErrorLookup Errors = Fake.Of<IErrorLookup>((m, a) => (string)a![0]!);

    /// <summary>
    /// Builds a fresh parser per call; the connection proxy throws on any use, so parsing must
    /// complete without reaching the server, and the extra-property and permission caches return
    /// empty lists.
    /// </summary>
    private static MacConditionParser Parser() => new(
        new Innovator(Fake.Of<IServerConnection>((m, a) => throw new NotSupportedException(m.Name))),
        Properties,
        Errors,
        Fake.Of<IXProperties>((m, a) => new List<PropertyInfo>()),
        Fake.Of<ICachePermissions>((m, a) => new List<ItemAttributeInfo>()));

    /// <summary>
    /// A policy condition as stored in mac_condition: a query definition of CurrentItem with a
    /// reference to CurrentUser, the condition in the filter_xml of CurrentItem.
    /// </summary>
    internal static MacCondition Condition(string condition) => new("1", "2", "policy", string.Empty,
        "<Item type='qry_QueryDefinition'><Relationships>" +
        "<Item type='qry_QueryItem'><alias>CurrentItem</alias><item_type>D4E6378D54A3427F89BECDC52A0034D5</item_type><ref_id>I</ref_id>" +
        $"<filter_xml>{SecurityElement.Escape(condition)}</filter_xml></Item>" +
        "<Item type='qry_QueryItem'><alias>CurrentUser</alias><item_type>45E899CD2859442982EB22BB2DF683E5</item_type><ref_id>U</ref_id></Item>" +
        "<Item type='qry_QueryReference'><child_ref_id>I</child_ref_id></Item>" +
        "<Item type='qry_QueryReference'><parent_ref_id>I</parent_ref_id><child_ref_id>U</child_ref_id><ref_id>R</ref_id></Item>" +
        "</Relationships></Item>");

    /// <summary>
    /// Fails the test if parsing reports any error, then lets the generator visit the expression
    /// and prints its ScriptDom fragment; line breaks become spaces so expected strings fit on one
    /// line.
    /// </summary>
    private static string Sql(string condition)
    {
        var expression = Parser().Parse(Condition(condition), out var errors);
        Assert.Empty(errors);
        var generator = new SqlScriptDomExpressionGenerator(Properties, Errors);
        expression.Accept(generator);
        new Sql160ScriptGenerator().GenerateScript(generator.ToSql(), out var sql);
        return sql.ReplaceLineEndings(" ");
    }

    [Fact]
    public void PolicyConditionBecomesSqlOnCurrentItemAndCurrentUser()
    {
        var sql = Sql("<condition><and>" +
            "<eq><property name='classification'/><constant>Secret</constant></eq>" +
            "<not><eq><property name='login_name' query_items_xpath=\"Item[@alias='CurrentUser']\"/><constant>admin</constant></eq></not>" +
            "</and></condition>");

        // The negated CurrentUser comparison is printed before the CurrentItem one,
        // query_items_xpath selects the CurrentUser alias, and string constants become N-prefixed
        // literals.
        Assert.Equal("(NOT (\"CurrentUser\".\"login_name\" = N'admin')  AND \"CurrentItem\".\"classification\" = N'Secret')", sql);
    }

    [Fact]
    public void LikeTurnsStarIntoPercentAndEscapesUnderscore()
    {
        // The pattern is rewritten in SQL itself: backslashes are doubled first so a literal
        // backslash cannot act as the escape, then * becomes % and _ is escaped, with backslash as
        // the ESCAPE character; 'a_b*' therefore matches names beginning with a_b.
        Assert.Equal(
            "\"CurrentItem\".\"name\" LIKE REPLACE(REPLACE(REPLACE(N'a_b*', N'\\', N'\\\\'), N'*', N'%'), N'_', N'\\_') ESCAPE N'\\'",
            Sql("<condition><like><property name='name'/><constant>a_b*</constant></like></condition>"));
    }

    [Fact]
    public void ConstantComparedWithIntegerPropertyIsAnIntegerLiteral()
    {
        // Because sort_order is an integer property, the constant 5 prints unquoted instead of as
        // N'5'.
        Assert.Equal("\"CurrentItem\".\"sort_order\" >= 5", Sql("<condition><ge><property name='sort_order'/><constant>5</constant></ge></condition>"));
    }

    [Fact]
    public void BadConditionsComeBackAsErrors()
    {
        // An unknown property yields a null expression and exactly one error that mentions the
        // property name.
        Assert.Null(Parser().Parse(Condition("<condition><eq><property name='nope'/><constant>1</constant></eq></condition>"), out var unknownProperty));
        Assert.Contains("nope", Assert.Single(unknownProperty));

        Assert.Null(Parser().Parse(Condition("<condition><between><property name='name'/></between></condition>"), out var unknownElement));
        Assert.Contains("between", Assert.Single(unknownElement));

        // Here the returned expression is not checked; the in element must produce exactly one
        // error, the unsupported-word key.
        Parser().Parse(Condition("<condition><in><property name='name'/><constant>a</constant></in></condition>"), out var unsupportedKind);
        Assert.Equal("mp_UnsupportedWord", Assert.Single(unsupportedKind));
    }
}
