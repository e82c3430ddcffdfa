/*
 * Handles a configurator request that reads a method item from inDom, builds the target scope from
 * its 'targetScope' property item, and writes the conflicts found for an optional condition into
 * outDom. Main validates the item and its fetch limit, converts the condition XML into an
 * expression, then enumerates conflicts from a detector created by GetConflictDetector. Each
 * conflict becomes a Conflict element whose member children describe its clause sources, converted
 * by ConvertConflictToXml with a string notation converter built over the scope's variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core.Configurator
{
	internal class CfgGetConflicts : IInternalMethod
	{
		private readonly IServerConnection _iomConnection;
		private readonly IScopeResolverModule _scopeResolver;

		public CfgGetConflicts(IScopeResolverModule scopeResolver, IServerConnection serverConnection)
		{
			_scopeResolver = scopeResolver;
			_iomConnection = serverConnection;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			Item cfgItem = new Innovator(_iomConnection).getItemInDom(inDom);
			CfgInternalMethodHelper.VerifyItemIsMethodItemTypeAndThrowException(cfgItem?.node);

			Item itemTargetScope = cfgItem.getPropertyItem("targetScope");
			CfgInternalMethodHelper.CheckNotNullAndThrowException(itemTargetScope, "'targetScope' node must be provided");

			Scope targetScope = _scopeResolver.BuildScope(itemTargetScope);
			
			string strFetch = cfgItem.getAttribute("fetch");

			// A missing or empty fetch attribute leaves fetch null and returns every conflict; "0"
			// returns none, while a negative or non-numeric value throws FormatException before
			// any conflict search starts.
			int? fetch = null;
			if (!string.IsNullOrEmpty(strFetch))
			{
				if (int.TryParse(strFetch, out int resultFetch))
				{
					if (resultFetch < 0)
					{
						throw new FormatException("\"fetch\" parameter should be a non-negative number.");
					}

					fetch = resultFetch;
				}
				else
				{
					throw new FormatException("It is impossible to convert \"fetch\" parameter into a number.");
				}
			}

			// The condition element is optional; without it GetConditionExpression yields null and
			// the detector receives a null condition.
			ExpressionBase conditionExpression = GetConditionExpression(cfgItem.node.SelectSingleNode("condition") as XmlElement);
			XmlElement itemConflicts = Soap.MakeBordersImplementation(outDom);

			ExpressionToStringNotationConverter stringNotationConverter = new ExpressionToStringNotationConverter(targetScope.VariableList);

			// The foreach stays inside the using block so the detector is still undisposed while
			// its conflict sequence is enumerated and limited by Take.
			using (IConflictDetector conflictDetector = GetConflictDetector(targetScope))
			{
				IEnumerable<IEnumerable<ClauseSource>> foundConflicts = conflictDetector.GetConflicts(conditionExpression);

				if (fetch.HasValue)
				{
					foundConflicts = foundConflicts.Take(fetch.Value);
				}

				foreach (IEnumerable<ClauseSource> conflict in foundConflicts)
				{
					itemConflicts.AppendChild(ConvertConflictToXml(outDom, conflict, stringNotationConverter));
				}
			}
		}

		/// <summary>
		/// Subclasses can override this to supply a different IConflictDetector for the same scope.
		/// </summary>
		internal virtual IConflictDetector GetConflictDetector(Scope scope)
		{
			return new ConflictDetector(scope);
		}

		private static ExpressionBase GetConditionExpression(XmlElement conditionNode)
		{
			if (conditionNode == null)
			{
				return null;
			}

			// The condition element's inner text holds the expression as XML text, so it is parsed
			// into a node first and then converted.
			return ExpressionConverter.Instance.FromXml(CfgInternalMethodHelper.GetXmlNodeFromString(conditionNode.InnerText));
		}

		private static XmlElement ConvertConflictToXml(XmlDocument xmlDom, IEnumerable<ClauseSource> conflict, ExpressionToStringNotationConverter stringNotationConverter)
		{
			XmlElement conflictNode = xmlDom.CreateElement("Conflict");

			foreach (ClauseSource clause in conflict)
			{
				string source;
				string itemId = null;

				// Clause kinds map to source values: missinginscope, rule (with the rule id),
				// variable (with the variable id); any other ClauseSource is reported as condition
				// and carries no id.
				switch (clause)
				{
					case MissingTermClauseSource _:
						source = "missinginscope";
						break;

					case ScopeRuleClauseSource rule:
						source = "rule";
						itemId = rule.Rule.Id;
						break;

					case VariableClauseSource variable:
						source = "variable";
						itemId = variable.Variable.Id;
						break;

					default:
						source = "condition";
						break;
				}

				XmlElement clauseNode = xmlDom.CreateElement("member");
				clauseNode.SetAttribute("source", source);
				clauseNode.SetAttribute("propositionalForm", stringNotationConverter.ConvertExpressionToStringNotation(clause.Expression));
				// The id attribute is written only when the clause came from a rule or variable
				// with a non-empty id.
				if (!string.IsNullOrEmpty(itemId))
				{
					clauseNode.SetAttribute("id", itemId);
				}

				// Inner text carries the clause expression's XML as a string, alongside its
				// readable propositionalForm attribute.
				clauseNode.InnerText = ExpressionConverter.Instance.ToXml(clause.Expression).OuterXml;

				conflictNode.AppendChild(clauseNode);
			}

			return conflictNode;
		}
	}
}
