/*
 * Finds the terms of a condition expression that minimization removes, and returns each one as a
 * variable id with a named-constant id. Main parses the "condition" node's encoded XML into an
 * expression, minimizes it with ExpressionMinimizer, and takes the set difference between the
 * original terms and the minimized terms. The difference is written to the result node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Configurator
{
    internal class CfgGetUselessTerms : IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;

        public CfgGetUselessTerms(IErrorLookup errorLookup)
        {
            _errorLookup = errorLookup;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // A request without a "condition" node is rejected. If the condition converts to a
            // null expression, Main returns without creating a result node.
            var requestItemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var conditionNode = requestItemNode.SelectSingleNode("condition");
            if (conditionNode == null)
            {
                throw new InnovatorServerException("Condition node is missing");
            }

            var baseExpression = ExpressionConverter.Instance.FromXml(CfgInternalMethodHelper.GetXmlNodeFromString(conditionNode.InnerText));

            if (baseExpression == null)
            {
                return;
            }

            var expressionMinimizer = new ExpressionMinimizer(baseExpression);
            ExpressionLogical minimizedExpression = expressionMinimizer.GetMinimizedExpression();
            var uselessTerms = GetUselessTerms(baseExpression, minimizedExpression);
            PopulateXmlResult(outDom, uselessTerms);
        }

        /// <summary>
        /// A plain term is treated as a one-term list, so a lone term that minimization drops is
        /// still reported. Duplicates and matches are decided by ExpressionTerm's equality, and
        /// results keep their order of first appearance in the original.
        /// </summary>
        private static List<ExpressionTerm> GetUselessTerms(
            ExpressionBase baseExpression,
            ExpressionLogical minimizedExpression)
        {
            var baseTerms = (baseExpression.ExpressionType != ExpressionType.Term
                ? (baseExpression as ExpressionLogical).InnerTerms
                : new List<ExpressionTerm> { (baseExpression as ExpressionTerm) }).Distinct();

            var minimizedTerms = minimizedExpression.InnerTerms.Distinct();

            return baseTerms.Except(minimizedTerms).ToList();
        }

        /// <summary>
        /// Each useless term becomes &lt;variable id="left operand"&gt;&lt;named-constant id="right
        /// operand"/&gt;&lt;/variable&gt;, in the order returned by GetUselessTerms.
        /// </summary>
        private static void PopulateXmlResult(XmlDocument outDom, List<ExpressionTerm> uselessTerms)
        {
            var resultNode = Soap.MakeBordersImplementation(outDom);
            foreach (var term in uselessTerms)
            {
                var variableNode = outDom.CreateElement("variable");
	            variableNode.SetAttribute("id", term.OperandLeft.GetId());
                var namedConstantNode = outDom.CreateElement("named-constant");
                namedConstantNode.SetAttribute("id", term.OperandRight.GetId());
                variableNode.AppendChild(namedConstantNode);
                resultNode.AppendChild(variableNode);
            }
        }
    }
}
