/*
 * Checks which combinations of configurator expressions intersect, meaning they can all hold at
 * once within a scope, and writes the ids of each intersecting combination to the response. Main
 * reads the request and picks one of two strategies. "cartesian-product" takes several sets of
 * expressions and tests one expression from each set. "cartesian-square" takes a flat list and
 * tests every pair. Both strategies build the incoming expressions, AND all but one expression of
 * each candidate together as the solver's condition, and keep the candidate when the solver finds
 * any combination for the remaining expression. Main then serializes each surviving combination as
 * XML or as one JSON array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Configurator
{
    internal class CfgGetIntersectingExpressions : IInternalMethod
    {
        #region Private fields

        /// <summary>
        /// Built from the server connection in the constructor; Main uses it to read the request as
        /// an Item so the "targetScope" property item can be passed to the scope resolver.
        /// </summary>
        private readonly Innovator _innovator;
        private readonly IConfiguratorModule _configurator;
        private readonly IErrorLookup _errorLookup;
        private readonly IScopeResolverModule _scopeResolver;

        #endregion

        #region Internal classes

        /// <summary>
        /// Wrap class over XmlNode containing expression and caching it's Id and Expression for faster execution. 
        /// </summary>
        private class IncomingExpression
        {
            /// <summary>
            /// Value of the outer node's "id" attribute, or null when the attribute is absent; it
            /// is the only value written to the response for this expression.
            /// </summary>
            internal string Id { get; private set; }

            internal ExpressionBase Expression { get; private set; }

            internal IncomingExpression(XmlNode incomingExpressionNode)
            {
                // The node's text is itself an encoded XML document, for example an escaped
                // expression element, so it is parsed a second time here.
                XmlNode innerXmlExpression = CfgInternalMethodHelper.GetXmlNodeFromString(incomingExpressionNode.InnerText);

                // Empty text gives a null node, so the name comparison fails and the same
                // exception is raised as for a root with any other name. The name check ignores
                // case.
                if ("expression".Equals(innerXmlExpression?.Name,
                        StringComparison.OrdinalIgnoreCase) == false)
                {
                    throw new InnovatorServerException("Inner encoded 'expression' is required");
                }
                
                Expression = ExpressionConverter.Instance.FromXml(innerXmlExpression);
                Id = incomingExpressionNode.Attributes["id"]?.Value;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Only the Innovator is built here; the configurator, error lookup and scope resolver are
        /// kept for Main and the strategy methods.
        /// </summary>
        public CfgGetIntersectingExpressions(IConfiguratorModule configurator, IErrorLookup errorLookup, IScopeResolverModule scopeResolver, IServerConnection serverConnection)
        {
            _innovator = new Innovator(serverConnection);
            _configurator = configurator;
            _errorLookup = errorLookup;
            _scopeResolver = scopeResolver;
        }

        /// <summary>
        /// Validation runs first and in order: a request item must exist, it must be a Method, and
        /// it must have a "targetScope" node. Only after that does any parsing or solver work
        /// start.
        /// </summary>
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var requestItemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            CfgInternalMethodHelper.VerifyItemIsMethodItemTypeAndThrowException(requestItemNode);

            CfgInternalMethodHelper.CheckNotNullAndThrowException(requestItemNode.SelectSingleNode("targetScope"), "'targetScope' node must be provided");

            // The two branches below fill these two values, so the rest of Main runs the same way
            // for both request shapes.
            List<XmlNode> setNodes;
            Func<Scope, List<XmlNode>, IEnumerable<IEnumerable<IncomingExpression>>> getIntersectingExpressions;

            var cartesianProductNode = requestItemNode.SelectSingleNode("cartesian-product");
            if (cartesianProductNode != null)
            {
                // Each child of "cartesian-product" is one set, and its own children are that
                // set's expressions.
                setNodes = cartesianProductNode.ChildNodes.Cast<XmlNode>().ToList();

                if (setNodes.Count < 2)
                {
                    throw new InnovatorServerException("'cartesian-product' node must have at least two sets");
                }

                getIntersectingExpressions = GetCartesianProductIntersectingCombinations;
            }
            else
            {
                var cartesianSquareNode = requestItemNode.SelectSingleNode("cartesian-square");
                CfgInternalMethodHelper.CheckNotNullAndThrowException(cartesianSquareNode, "'cartesian-product' or 'cartesian-square' node must be provided");

                // Here each child is an expression, so two children are enough to form one pair.
                setNodes = cartesianSquareNode.ChildNodes.Cast<XmlNode>().ToList();

                if (setNodes.Count < 2)
                {
                    throw new InnovatorServerException("'cartesian-square' node must have at least two expressions");
                }
                
                getIntersectingExpressions = GetCartesianSquareIntersectingCombinations;
            }

            // A missing attribute or one that does not parse as a ResponseFormat name falls back
            // to JSON.
            if (!System.Enum.TryParse(requestItemNode.GetAttribute("responseFormat"), out ResponseFormat responseFormat))
            {
                responseFormat = ResponseFormat.JSON;
            }

            var writeoutIntersections = responseFormat == ResponseFormat.JSON
                ? new Action<XmlElement, IEnumerable<IncomingExpression>>(WriteoutIntersectionsInJson)
                : WriteoutIntersectionsInXml;

            // Every write helper appends to this one node, so results accumulate across
            // combinations in the order they are produced.
            var resultNode = Soap.MakeBordersImplementation(outDom);
            var scope = _scopeResolver.BuildScope(_innovator.getItemInDom(inDom).getPropertyItem("targetScope"));

            foreach (var intersectingCortege in getIntersectingExpressions(scope, setNodes))
            {
                writeoutIntersections(resultNode, intersectingCortege);
            }

            // The JSON writer only joins arrays with commas, so the outer brackets are added once
            // at the end. Two combinations give [[{"id":"a"}],[{"id":"b"}]], and no combinations
            // give [].
            if (responseFormat == ResponseFormat.JSON)
            {
                resultNode.InnerText = $"[{resultNode.InnerText}]";
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Picks the set with the most expressions as the one tested expression by expression, and
        /// expands all the other sets into full combinations. The number of combinations built, and
        /// of solver conditions set, is the product of the other sets' sizes, so leaving out the
        /// largest set keeps that product smallest.
        /// </summary>
        private IEnumerable<IEnumerable<IncomingExpression>> GetCartesianProductIntersectingCombinations(Scope scope, List<XmlNode> setNodes)
        {
            int notCachingSetIndex = 0;
            XmlNode notCachingSetNode = setNodes[notCachingSetIndex];
            for (int setIndex = 1; setIndex < setNodes.Count; ++setIndex)
            {
                XmlNode iteratingSetNode = setNodes[setIndex];
                // Because of >=, a tie goes to the later set. With sizes 2, 3, 3, index 2 is
                // chosen.
                if (iteratingSetNode.ChildNodes.Count >= notCachingSetNode.ChildNodes.Count)
                {
                    notCachingSetIndex = setIndex;
                    notCachingSetNode = iteratingSetNode;
                }
            }

            // This removes the set from the caller's list in place, so setNodes afterwards holds
            // only the sets to expand.
            setNodes.RemoveAt(notCachingSetIndex);

            var cachedExpressionCorteges = GetExpressionCorteges(setNodes);

            var notCachedExpressions = notCachingSetNode.ChildNodes.Cast<XmlNode>()
                .Select(expression => new IncomingExpression(expression)).ToList();

            using (var solver = _configurator.CreateSolver(scope))
            {
                var filterVariables = GetFilterVariablesForFindingIntersections(scope);
                // notCachingSetIndex is the removed set's original position, so each result puts
                // that set's expression back in its original place. With sets A, B, C and B
                // removed, a result reads a, b, c.
                return FindIntersectingCombinationsForCorteges(cachedExpressionCorteges, notCachedExpressions, solver, filterVariables, notCachingSetIndex);
            }
        }

        /// <summary>
        /// Tests each unordered pair once. For three expressions the pairs are (0,1), (0,2) and
        /// (1,2), and the earlier expression comes first in each result.
        /// </summary>
        private IEnumerable<IEnumerable<IncomingExpression>> GetCartesianSquareIntersectingCombinations(Scope scope, List<XmlNode> expressionNodes)
        {
            var intersectingExpressionCorteges = new List<List<IncomingExpression>>();
            var expressions = expressionNodes.Select(expression => new IncomingExpression(expression)).ToList();
            
            using (var solver = _configurator.CreateSolver(scope))
            {
                var filterVariables = GetFilterVariablesForFindingIntersections(scope);
                // The last expression has nothing after it, so the loop stops one short. With no
                // index argument, the tested expression is appended after the single cortege
                // member.
                for (int expressionIndex = 0; expressionIndex < expressions.Count - 1; ++expressionIndex)
                {
                    intersectingExpressionCorteges.AddRange(FindIntersectingCombinationsForCortege(new [] { expressions[expressionIndex]}, ReadOnlyListExtensions.SkipByIndex(expressions, expressionIndex + 1), solver, filterVariables));
                }
            }

            return intersectingExpressionCorteges;
        }

        /// <summary>
        /// Limits what the solver has to select to the scope's first variable, because only the
        /// existence of a combination matters here. For a scope with no variables it returns null.
        /// </summary>
        private static List<Variable> GetFilterVariablesForFindingIntersections(Scope scope)
        {
            if (scope.VariableList.Count <= 0)
            {
                return null;
            }

            return new List<Variable> { scope.VariableList.First() };
        }

        /// <summary>
        /// Finds only those combintations (corteges) from given sets, that contain actually intersecting expressions
        /// Needed to optimize sets with expressions, which take a lot of time to intersect with other expressions
        /// </summary>
        /// <param name="cortegesWithoutExpressionFromNotCachingSet">
        /// Set of all possible corteges except alone expressions from set which should be checked with every other combinations
        /// </param>
        /// <param name="expressionsFromNotCachingSet">Set of expressions which would be checked with every other combinations</param>
        /// <param name="scopeSolver">Solver used to check the intersections</param>
        /// <param name="intersectionFilterVariables">Variables the solver selects while searching for combinations</param>
        /// <param name="notCachingExpressionIndexInCombination">Index of expression from not caching set in target combination, so combintions are filled in the same order as source sets were passed</param>
        /// <returns>List of intersecting combinations. Relative order of expressions is preserved as it came from original sets</returns>
        private static IEnumerable<IEnumerable<IncomingExpression>> FindIntersectingCombinationsForCorteges(
            IEnumerable<IReadOnlyList<IncomingExpression>> cortegesWithoutExpressionFromNotCachingSet,
            IEnumerable<IncomingExpression> expressionsFromNotCachingSet,
            IScopeSolver scopeSolver,
            List<Variable> intersectionFilterVariables,
            int notCachingExpressionIndexInCombination)
        {
            // Results are collected eagerly into a list, so all solver calls finish while the
            // caller's using block still holds the solver.
            var intersectingCombinations = new List<List<IncomingExpression>>();
            foreach (var expressionCortege in cortegesWithoutExpressionFromNotCachingSet)
            {
                intersectingCombinations.AddRange(FindIntersectingCombinationsForCortege(expressionCortege, expressionsFromNotCachingSet, scopeSolver, intersectionFilterVariables, notCachingExpressionIndexInCombination));
            }

            return intersectingCombinations;
        }

        /// <summary>
        /// Sets the cortege's AND as the solver condition once, then checks each candidate against
        /// it. A candidate intersects when the solver returns any combination, and its result has
        /// the candidate inserted at notCachedIndex.
        /// </summary>
        private static IEnumerable<List<IncomingExpression>> FindIntersectingCombinationsForCortege(
            IReadOnlyList<IncomingExpression> cortegeWithoutExpressionFromNotCachingSet,
            IEnumerable<IncomingExpression> expressionsFromNotCachingSet,
            IScopeSolver scopeSolver,
            List<Variable> intersectionFilterVariables,
            int? notCachingExpressionIndexInCombination = null)
        {
            var intersectingCombinations = new List<List<IncomingExpression>>();

            var combinationExpression = AggregateExpressions(cortegeWithoutExpressionFromNotCachingSet);
            // This is state shared on the solver. It stays set until the next cortege replaces it,
            // so corteges must be processed one at a time.
            scopeSolver.Condition = combinationExpression;

            // With no index given, the candidate goes at the end: cortege [x] and candidate y give
            // [x, y].
            var notCachedIndex = notCachingExpressionIndexInCombination.HasValue
                ? notCachingExpressionIndexInCombination.Value
                : cortegeWithoutExpressionFromNotCachingSet.Count;
	        foreach (var expressionToCheck in expressionsFromNotCachingSet)
            {
                var expressionSolvedCombinations = scopeSolver.FindAllCombinations(intersectionFilterVariables, expressionToCheck.Expression);
                // An empty result means the candidate cannot hold together with the cortege, so no
                // combination is recorded for it.
                if (expressionSolvedCombinations.Any() == false)
                {
                    continue;
                }

                var resultExpressions = new List<IncomingExpression>(cortegeWithoutExpressionFromNotCachingSet.Count + 1);

                // Copies the cortege members that come before the insertion point. The loop after
                // the insert copies the rest, which keeps the original set order. With index 1 and
                // cortege [a, c], the result is [a, b, c].
                for (var index = 0; index < notCachedIndex; ++index)
                {
                    resultExpressions.Add(cortegeWithoutExpressionFromNotCachingSet[index]);
                }

                resultExpressions.Add(expressionToCheck); // add expression from not caching set

                for (var index = notCachedIndex; index < cortegeWithoutExpressionFromNotCachingSet.Count; ++index)
                {
                    resultExpressions.Add(cortegeWithoutExpressionFromNotCachingSet[index]);
                }

                intersectingCombinations.Add(resultExpressions);
            }

            return intersectingCombinations;
        }

        /// <summary>
        /// Builds the full Cartesian product of the given sets by walking from the last set to the
        /// first and prepending. For A{a1,a2} and B{b1,b2}, it starts with [b1],[b2] and then gives
        /// [a1,b1],[a1,b2],[a2,b1],[a2,b2], so the first set varies slowest.
        /// </summary>
        private static List<List<IncomingExpression>> GetExpressionCorteges(IReadOnlyList<XmlNode> setNodes)
        {
            var expressionCorteges = new List<List<IncomingExpression>>();

            for (var index = setNodes.Count - 1; index >= 0; --index)
            {
                var expressionNodes = setNodes[index].ChildNodes;

                var numberOfExpressions = expressionNodes.Count;
                // An empty set would make the whole product empty, so it is rejected as a request
                // error instead.
                if (numberOfExpressions < 1)
                {
                    throw new InnovatorServerException("'set' nodes must have at least a single expression");
                }
                
                if (expressionCorteges.Count > 0)
                {
                    // A one-expression set adds nothing to the count, so its single parsed
                    // instance is prepended to every existing cortege in place, and all corteges
                    // share that object.
                    if (numberOfExpressions == 1)
                    {
                        // just insert all expressions on top of existing corteges
                        var expression = new IncomingExpression(expressionNodes[0]);
	                    foreach (var cortege in expressionCorteges)
                        {
                            cortege.Insert(0, expression);
                        }
                    }
                    else
                    {
                        // Each expression of this set is combined with every cortege built so far.
                        // The count is multiplied by the set size, and that product is the
                        // capacity reserved here.
                        var computedCorteges = expressionCorteges;
                        expressionCorteges = new List<List<IncomingExpression>>(computedCorteges.Count * numberOfExpressions);
	                    foreach (XmlNode expressionNode in expressionNodes)
                        {
                            var expression = new IncomingExpression(expressionNode);
	                        foreach (var computedCortege in computedCorteges)
                            {
                                var expressionCortegeToAdd = new List<IncomingExpression>(computedCortege.Count + 1);
                                expressionCortegeToAdd.Add(expression);
                                expressionCortegeToAdd.AddRange(computedCortege);
                                expressionCorteges.Add(expressionCortegeToAdd);
                            }
                        }
                    }
                }
                else
                {
                    // This branch runs only for the last set, which seeds one single-element
                    // cortege per expression.
                    expressionCorteges.Capacity = numberOfExpressions;
                    foreach (XmlNode expressionNode in expressionNodes)
                    {
                        var expressionCorteged = new List<IncomingExpression> { new IncomingExpression(expressionNode) };
                        expressionCorteges.Add(expressionCorteged);
                    }
                }
            }

            return expressionCorteges;
        }

        /// <summary>
        /// Combines all of the cortege's expressions under a single AND node, so the solver
        /// condition requires every one of them at once.
        /// </summary>
        private static ExpressionBase AggregateExpressions(IReadOnlyList<IncomingExpression> cortege)
        {
            var aggregatedExpression = new ExpressionLogical(ExpressionType.AND)
            {
                InnerExpressions = {Capacity = cortege.Count}
            };
            
            aggregatedExpression.InnerExpressions.AddRange(cortege.Select(incomingExpression => incomingExpression.Expression));

            return aggregatedExpression;
        }

        /// <summary>
        /// Appends one &lt;cortege&gt; element holding one &lt;expression id="..."/&gt; child per
        /// member, in the combination's order.
        /// </summary>
        private static void WriteoutIntersectionsInXml(XmlElement resultNode, IEnumerable<IncomingExpression> cortege)
        {
            using (var navigator = resultNode.CreateNavigator().AppendChild())
            {
                navigator.WriteStartElement("cortege");

	            foreach (var expressionId in cortege.Select(anExpression => anExpression.Id))
                {
                    navigator.WriteStartElement("expression");
                    navigator.WriteAttributeString("id", expressionId);
                    navigator.WriteEndElement();
                }

                navigator.WriteEndElement();
            }
        }

        /// <summary>
        /// Builds one array such as [{"id":"a"},{"id":"b"}] for this combination. The flag puts a
        /// comma before every entry except the first.
        /// </summary>
        private static void WriteoutIntersectionsInJson(XmlElement resultNode, IEnumerable<IncomingExpression> cortege)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append('[');
            var firstWrittenExpression = false;
	        foreach (var expressionId in cortege.Select(anExpression => anExpression.Id))
            {
                if (firstWrittenExpression)
                {
                    stringBuilder.Append(',');
                }
                else
                {
                    firstWrittenExpression = true;
                }

                stringBuilder.Append($"{{\"id\":\"{expressionId}\"}}");
            }

            stringBuilder.Append(']');

            // Appends the array to the node's existing text, with a comma when text is already
            // there. Main adds the enclosing brackets after the last call.
            resultNode.InnerText =
                $"{resultNode.InnerText}{(resultNode.InnerText.Length > 0 ? "," : string.Empty)}{stringBuilder}";
        }

        #endregion
    }
}
