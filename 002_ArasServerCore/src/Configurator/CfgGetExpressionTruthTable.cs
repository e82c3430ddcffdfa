/*
 * Builds a truth table for a condition expression taken from the request item. Main collects the
 * distinct terms of the condition, replaces each with a stub variable named by the term's index
 * whose enum holds only TRUE and FALSE, and asks a solver from the configurator module for all
 * combinations satisfying the rewritten condition. Each combination becomes a bool array indexed
 * like the term list, and the terms plus combinations are written to outDom as XML elements or as
 * one JSON string, chosen by the responseFormat attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Configurator
{
	internal class CfgGetExpressionTruthTable : IInternalMethod
	{
		private readonly IConfiguratorModule _configurator;

		private readonly IErrorLookup _errorLookup;

		public CfgGetExpressionTruthTable(IConfiguratorModule configurator, IErrorLookup errorLookup)
		{
			_configurator = configurator;
			_errorLookup = errorLookup;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			// When no request item is returned, Main exits without writing a result.
			XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			if (requestItem == null)
			{
				return;
			}

			CfgInternalMethodHelper.VerifyItemIsMethodItemTypeAndThrowException(requestItem);

			// Extract request parameters.
			XmlNode conditionNode = requestItem.SelectSingleNode("condition");
			CfgInternalMethodHelper.CheckNotNullAndThrowException(conditionNode, "Condition node is missing");

			// Enum here names the configurator type used in CreateScopeStub, so the framework
			// parser is qualified; a missing or unrecognised responseFormat falls back to JSON.
			if (!System.Enum.TryParse(requestItem.GetAttribute("responseFormat"), out ResponseFormat responseFormat))
			{
				responseFormat = ResponseFormat.JSON;
			}

			// Shrink Conditions to unique Terms.
			List<ExpressionTerm> shrinkedTerms = null;

			// Get combinations of the found terms.
			List<bool[]> combinations = null;

			ExpressionBase conditionExpr = ExpressionConverter.Instance.FromXml(CfgInternalMethodHelper.GetXmlNodeFromString(conditionNode.InnerText));

			// If the condition converts to null, terms and combinations stay null and the chosen
			// writer emits an empty result.
			if (conditionExpr != null)
			{
				// A single term is its own list; otherwise the logical expression's inner terms
				// are deduplicated, and their order fixes each term's column index in every
				// combination.
				shrinkedTerms = conditionExpr.ExpressionType == ExpressionType.Term
					? new List<ExpressionTerm> { conditionExpr as ExpressionTerm }
					: (conditionExpr as ExpressionLogical).InnerTerms.Distinct().ToList();

				// Create a stub Scope.
				Scope scopeStub = CreateScopeStub(shrinkedTerms.Count);

				// Replace the original Terms with the stub ones.
				for (int index = 0; index < shrinkedTerms.Count; index = checked(index + 1))
				{
					// Term i is rewritten as variable "i" equal to TRUE, so with terms A and B the
					// condition A OR B becomes 0=TRUE OR 1=TRUE; ModifyExpression edits inner
					// expressions in place and returns the root to keep.
					conditionExpr = ModifyExpression(conditionExpr, shrinkedTerms[index], scopeStub.VariableList[index]);
				}

				// Solve the SAT problem.
				combinations = new List<bool[]>();
				using (IScopeSolver scopeSolver = _configurator.CreateSolver(scopeStub))
				{
					// Every stub variable is selected, so each yielded combination names TRUE or
					// FALSE values for variables of the stub scope.
					foreach (IEnumerable<ExpressionTerm> foundCombination in scopeSolver.FindAllCombinations(scopeStub.VariableList, conditionExpr))
					{
						// Array slots default to false, so a variable absent from the found
						// combination reads as 0.
						var combination = new bool[shrinkedTerms.Count];
						foreach (ExpressionTerm foundTerm in foundCombination)
						{
							// The variable id is its index string, so a found term with id "1" and
							// operand TRUE sets combination[1] to true; any other constant id
							// gives false.
							int termIndex = int.Parse(foundTerm.OperandLeft.GetId(), CultureInfo.InvariantCulture);
							bool termBoolValue = foundTerm.OperandRight.GetId() == "TRUE";
							combination[termIndex] = termBoolValue;
						}

						combinations.Add(combination);
					}
				}
			}
			// Prepare results.
			XmlElement resultsNode = Soap.MakeBordersImplementation(outDom);

			// Only an explicit XML format selects WriteResultXml; every other value, including the
			// JSON fallback, writes JSON.
			WriteResultDelegate writeResultDelegate = responseFormat == ResponseFormat.XML ? WriteResultXml : WriteResultJson;
			writeResultDelegate(outDom, resultsNode, shrinkedTerms, combinations);
		}

		/// <summary>
		/// Builds a scope of termsCount string variables with ids and names "0" to termsCount-1,
		/// all sharing one enum that holds the TRUE and FALSE constants, each valued with its own
		/// name.
		/// </summary>
		private static Scope CreateScopeStub(int termsCount)
		{
			var result = new Scope();

			var trueConstant = new NamedConstant<string>("TRUE", "TRUE");
			trueConstant.SetValue(trueConstant.Name);

			var falseConstant = new NamedConstant<string>("FALSE", "FALSE");
			falseConstant.SetValue(falseConstant.Name);

			var enumVariable = new Enum(DataType.String) { Name = "BooleanVariable" };
			enumVariable.AddNamedConstant(trueConstant);
			enumVariable.AddNamedConstant(falseConstant);

			for (int i = 0; i < termsCount; i = checked(i + 1))
			{
				string key = i.ToString(CultureInfo.InvariantCulture);
				var variable = new Variable(DataType.String)
				{
					Id = key,
					Name = key,
					Enum = enumVariable
				};
				result.VariableList.Add(variable);
			}

			return result;
		}

		/// <summary>
		/// Walks the expression tree recursively and replaces every term equal to the given term
		/// with variable=TRUE; non-matching terms are returned unchanged and logical nodes are
		/// returned after their children are rewritten in place.
		/// </summary>
		private static ExpressionBase ModifyExpression(ExpressionBase inputExpression, ExpressionTerm term, Variable variable)
		{
			if (inputExpression.ExpressionType != ExpressionType.Term)
			{
				// recursive call for each child expression
				for (int index = 0; index < inputExpression.InnerExpressions.Count; index = checked(index + 1))
				{
					inputExpression.InnerExpressions[index] = ModifyExpression(inputExpression.InnerExpressions[index], term, variable);
				}
			}
			else if (term.Equals(inputExpression))
			{
				// the optional Xpath selector was met, so we should modify the Term
				if (term.OperandRight.OperandType != TermOperandType.NamedConstant)
				{
					// Only matching terms are checked, so a term whose right operand is not a
					// named constant or whose operator is not Equal fails the whole request with
					// NotSupportedException.
					throw new NotSupportedException("The right operand of the Expression cannot be differ from the 'Named Constant' type");
				}

				if (term.Operator != TermOperator.Equal)
				{
					throw new NotSupportedException("Term operator cannot be differ from the 'EQ' one");
				}

				return new ExpressionTerm(TermOperator.Equal, new TermOperandVariable(variable.Id), new TermOperandNamedConstant("TRUE"));
			}

			return inputExpression;
		}

		private static string TermToXml(ExpressionTerm term)
		{
			// Line breaks are stripped so each term's XML fits on one line inside XML text or a
			// JSON string.
			return ExpressionConverter.Instance.ToXml(term).InnerXml.Replace("\r", string.Empty).Replace("\n", string.Empty);
		}

		/// <summary>
		/// Writes terms under truth-table-meta/terms with an order attribute and the term XML
		/// wrapped in an expression element as text, then one combination element per row with 0/1
		/// term children; rows are attached only when a truth-table node was created, which needs
		/// at least one term.
		/// </summary>
		private static void WriteResultXml(XmlDocument outDom, XmlNode resultNode, List<ExpressionTerm> terms, IEnumerable<bool[]> combinations)
		{
			XmlElement truthTableNode = null;

			if (terms != null && terms.Any())
			{
				XmlElement truthTableMeta = outDom.CreateElement("truth-table-meta");
				XmlElement termsNode = outDom.CreateElement("terms");
				int termOrder = 0;

				foreach (ExpressionTerm term in terms)
				{
					XmlElement termNode = outDom.CreateElement("term");
					termNode.SetAttribute("order", termOrder.ToString(CultureInfo.InvariantCulture));
					termNode.InnerText = string.Format(CultureInfo.InvariantCulture, "<expression>{0}</expression>", TermToXml(term));
					termsNode.AppendChild(termNode);
					termOrder = checked(termOrder + 1);
				}

				truthTableMeta.AppendChild(termsNode);
				resultNode.AppendChild(truthTableMeta);
				truthTableNode = outDom.CreateElement("truth-table");
				resultNode.AppendChild(truthTableNode);
			}

			if (combinations != null && combinations.Any())
			{
				foreach (bool[] combination in combinations)
				{
					XmlElement combinationNode = outDom.CreateElement("combination");
					foreach (bool termValue in combination)
					{
						XmlElement termNode = outDom.CreateElement("term");
						termNode.InnerText = termValue ? "1" : "0";
						combinationNode.AppendChild(termNode);
					}

					if (truthTableNode != null)
					{
						truthTableNode.AppendChild(combinationNode);
					}
				}
			}
		}

		/// <summary>
		/// Builds JSON such as { "truth-table-meta": { "terms": [ {...},{...} ] }, "truth-table": [
		/// [1, 0],[1, 1] ] } and stores it as the result node's text; with no terms and no
		/// combinations the text is {}.
		/// </summary>
		private static void WriteResultJson(XmlDocument outDom, XmlNode resultNode, List<ExpressionTerm> terms, IEnumerable<bool[]> combinations)
		{
			StringBuilder jsonResultBuilder = new StringBuilder();
			jsonResultBuilder.Append('{');

			bool manyCombinations;
			bool truthTablePopulated = false;

			if (terms != null && terms.Any())
			{
				jsonResultBuilder.Append(" \"truth-table-meta\": { \"terms\": [ ");

				manyCombinations = false;
				foreach (ExpressionTerm term in terms)
				{
					// manyCombinations only marks that an item was already written, so commas go
					// between items and not before the first; it is reset before the combinations
					// loop.
					if (manyCombinations)
					{
						jsonResultBuilder.Append(',');
					}
					else
					{
						manyCombinations = true;
					}

					// Double quotes inside the term XML are backslash-escaped so they do not end
					// the JSON string value.
					jsonResultBuilder.AppendFormat(CultureInfo.InvariantCulture, "{{ \"expression\": \"{0}\" }}", TermToXml(term).Replace("\"", "\\\""));
				}

				jsonResultBuilder.Append(" ] }, \"truth-table\": [ ");
				truthTablePopulated = true;
			}

			if (combinations != null && combinations.Any())
			{
				manyCombinations = false;
				foreach (bool[] combination in combinations)
				{
					if (manyCombinations)
					{
						jsonResultBuilder.Append(',');
					}
					else
					{
						manyCombinations = true;
					}

					jsonResultBuilder.Append("[" + string.Join(", ", combination.Select(b => b ? "1" : "0")) + "]");
				}
			}

			// The truth-table array is closed only when it was opened together with the terms
			// section.
			if (truthTablePopulated)
			{
				jsonResultBuilder.Append(" ] ");
			}

			jsonResultBuilder.Append('}');

			string jsonResultStr = jsonResultBuilder.ToString();
			resultNode.InnerText = jsonResultStr;
		}

		private delegate void WriteResultDelegate(XmlDocument outDom, XmlNode resultNode, List<ExpressionTerm> terms, IEnumerable<bool[]> combinations);
	}
}
