/*
 * Lists the combinations of variable values that a scope allows under an optional condition, with
 * optional paging, as XML or JSON. Main validates that the request is a Method item with a
 * "targetScope" property item and builds the scope. It reads the condition, the selected variable
 * ids, the response format and the fetch and offset numbers. It then asks a solver for all
 * combinations, applies offset and then fetch, and converts the result with the chosen strategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Configurator
{
    internal class CfgGetValidCombinations : IInternalMethod
    {
        private readonly IConfiguratorModule _configurator;
        private readonly IScopeResolverModule _scopeResolver;
        private readonly IServerConnection _iomConnection;

        public CfgGetValidCombinations(IConfiguratorModule configurator, IScopeResolverModule scopeResolver, IServerConnection serverConnection)
        {
            _iomConnection = serverConnection;
            _configurator = configurator;
            _scopeResolver = scopeResolver;
        }

        public void Main(System.Xml.XmlDocument inDom, System.Xml.XmlDocument outDom, object eventData)
        {
            var innovator = new Innovator(_iomConnection);
            Item inItem = innovator.getItemInDom(inDom);
            // A request that cannot be read as an Item leaves this null, and the verify call then
            // throws an ArgumentNullException.
            var parameterNode = inItem?.node;
            CfgInternalMethodHelper.VerifyItemIsMethodItemTypeAndThrowException(parameterNode);

            Item scopeItem = inItem.getPropertyItem("targetScope");

            CfgInternalMethodHelper.CheckNotNullAndThrowException(scopeItem, "'targetScope' node must be provided");

            var scope = _scopeResolver.BuildScope(scopeItem);

            ExpressionBase condition = GetConditionExpression(parameterNode);

            // The "select" attribute is a comma-separated list of variable ids. An empty or
            // missing attribute becomes null.
            var selectOperands = GetSelectOperands(inItem.getAttribute("select"));

            // A missing or unrecognized format falls back to JSON.
            if (!System.Enum.TryParse<ResponseFormat>(inItem.getAttribute("responseFormat"),
                out var responseFormat))
            {
                responseFormat = ResponseFormat.JSON;
            }

            var fetchValue = inItem.getAttribute("fetch");
            var offsetValue = inItem.getAttribute("offset");
            int? fetch = null;
            int? offset = null;

            // Both paging values are optional. When present, each must parse as an int and be zero
            // or more, otherwise a FormatException is thrown before any solver work.
            if (!string.IsNullOrEmpty(fetchValue))
            {
                if (!int.TryParse(fetchValue, out var parsedFetch))
                {
                    throw new FormatException("It is impossible to convert \"fetch\" parameter into a number.");
                }

                if (parsedFetch < 0)
                {
                    throw new FormatException("\"fetch\" parameter should be a non-negative number.");
                }

                fetch = parsedFetch;
            }

            if (!string.IsNullOrEmpty(offsetValue))
            {
                if (!int.TryParse(offsetValue, out var parsedOffset))
                {
                    throw new FormatException("It is impossible to convert \"offset\" parameter into a number.");
                }

                if (parsedOffset < 0)
                {
                    throw new FormatException("\"offset\" parameter should be a non-negative number.");
                }

                offset = parsedOffset;
            }

            using var solver = _configurator.CreateSolver(scope);
            {
                var combinations = solver.FindAllCombinations(selectOperands, condition);

                // Offset is applied before fetch, so offset 20 and fetch 10 return combinations 21
                // through 30. Fetch 0 returns none.
                if (offset.HasValue)
                {
                    combinations = combinations.Skip(offset.Value);
                }

                if (fetch.HasValue)
                {
                    combinations = combinations.Take(fetch.Value);
                }

                var resultNode = Soap.MakeBordersImplementation(outDom);

                if (responseFormat == ResponseFormat.XML)
                {
                    // In XML mode only the converter document's inner XML is copied, so the result
                    // node directly holds the combination elements. JSON mode stores the JSON
                    // string as text.
                    resultNode.InnerXml = SolvedAssumptionToStringNotationConverter
                        .TransformToXml(combinations, new CombinationSetXmlResponseConverterStrategy())
                        .DocumentElement.InnerXml;
                }
                else
                {
                    resultNode.InnerText = SolvedAssumptionToStringNotationConverter
                        .TransformToJson(combinations, new CombinationSetJsonResponseConverterStrategy());
                }
            }
        }

        private static ExpressionBase GetConditionExpression(System.Xml.XmlElement condition)
        {
            // A missing "condition" node gives null text, which GetXmlNodeFromString turns into a
            // null node before conversion.
            return ExpressionConverter.Instance.FromXml(CfgInternalMethodHelper.GetXmlNodeFromString(condition.SelectSingleNode("condition")?.InnerText));
        }

        /// <summary>
        /// Each id becomes a new Variable holding only its Id. Empty entries are dropped, so "a,,b"
        /// gives two variables.
        /// </summary>
        private static List<Variable> GetSelectOperands(string valueToParse)
        {
            if (string.IsNullOrEmpty(valueToParse))
            {
                return null;
            }

            var variablesToSelect = valueToParse.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);

            return variablesToSelect
              .Select(variableId => new Variable(null) {Id = variableId})
              .ToList();
        }
    }
}
