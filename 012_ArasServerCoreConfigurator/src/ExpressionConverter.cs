/*
 * Converts configurator expressions between the object tree (ExpressionLogical nodes and
 * ExpressionTerm leaves) and XML. ToXml wraps the result in an "expression" element and recurses
 * through ExpressionBaseToXmlImplementation, which writes one element per logical node and hands
 * terms to ConvertExpressionTermToNode. FromXml walks an XML node recursively. It maps element
 * names to expression types through ExpressionTypeParse and the EQ/GE/LE names to term operators,
 * and builds terms in GetExpressionTermFromNode. Every element written belongs to the converter's
 * own XmlDocument, and both directions take their element and attribute names from ExpressionNodes
 * and ExpressionNodeAttributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Globalization;
using Aras.I18NUtils;
using Aras.Server.Core.Configurator;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Converter that allows to convert XmlNode into ExpressionBase and ExpressionBase to XmlElement.
    /// </summary>
    public class ExpressionConverter
    {
        /// <summary>
        /// Owner document for every element this converter creates; the returned elements belong to
        /// it, so a caller placing them into a different XmlDocument has to import them first.
        /// </summary>
        readonly XmlDocument _xmlDocument = BaseXml.CreateNewXMLDocument();

        /// <summary>
        /// Maps the runtime type of a constant's value to the DataType written in the "type"
        /// attribute, e.g. an int value 5 gives DataType.Int, written as type="int" with text "5";
        /// a constant of any other type makes ToXml throw NotSupportedException.
        /// </summary>
        internal static Dictionary<Type, DataType> TypeTranslator { get; } = new Dictionary<Type, DataType>
                                                                                {
                                                                                    { typeof(string), DataType.String },
                                                                                    { typeof(int), DataType.Int },
                                                                                    { typeof(DateTime), DataType.DateTime },
                                                                                };

        /// <summary>
        /// Returns a new converter instance.
        /// </summary>
        public static ExpressionConverter Instance
        {
            // Each access creates a new converter with its own XmlDocument, so elements from two
            // Instance reads belong to different documents.
            get { return new ExpressionConverter(); }
        }

        /// <summary>
        /// Convert ExpressionBase to XmlElement.
        /// </summary>
        /// <param name="expression">An provided expression</param>
        /// <returns>XmlElement</returns>
        public XmlElement ToXml(ExpressionBase expression)
        {
            // A null expression yields null rather than an empty "expression" element.
            if (expression == null)
            {
                return null;
            }

            // Root wrapper for the output; FromXml reads this unrecognised name back as an AND, or
            // as the term itself when it holds exactly one term element.
            XmlElement expressionElement = _xmlDocument.CreateElement("expression");

            // A Group has no element of its own: its inner expressions are written directly
            // under "expression".
            if (expression.ExpressionType == ExpressionType.Group)
            {
                // A top-level Group writes each inner expression as a direct child of the wrapper.
                foreach (var item in expression.InnerExpressions)
                {
                    expressionElement.AppendChild(ExpressionBaseToXmlImplementation(item));
                }
            }
            else
            {
                expressionElement.AppendChild(ExpressionBaseToXmlImplementation(expression));
            }

            return expressionElement;
        }
        /// <summary>
        /// Builds the element for one node: logical types become elements named after the type,
        /// with one child element per inner expression, while terms are delegated; any type not
        /// listed, including a Group below the top level, throws NotSupportedException.
        /// </summary>
        private XmlElement ExpressionBaseToXmlImplementation(ExpressionBase expression)
        {
            XmlElement nodeToReturn;

            var innerExpressions = expression.InnerExpressions;
            switch (expression.ExpressionType)
            {
                case ExpressionType.AND:
                    // ToString of these enum members gives the element names AND, OR and NOT,
                    // which ExpressionTypeParse maps back when reading.
                    nodeToReturn = _xmlDocument.CreateElement(ExpressionType.AND.ToString()); break;
                case ExpressionType.OR:
                    nodeToReturn = _xmlDocument.CreateElement(ExpressionType.OR.ToString()); break;
                case ExpressionType.NOT:
                    nodeToReturn = _xmlDocument.CreateElement(ExpressionType.NOT.ToString()); break;
                case ExpressionType.IMPLICATION:
                    // An implication is written as IMPLICATION holding CONDITION and then
                    // CONSEQUENCE, built from the first and last inner expressions; FromXml
                    // requires exactly this order, and First throws when there are no inner
                    // expressions.
                    nodeToReturn = _xmlDocument.CreateElement(ExpressionType.IMPLICATION.ToString());
                    var condElement = _xmlDocument.CreateElement("CONDITION");
                    //condition
                    condElement.AppendChild(ExpressionBaseToXmlImplementation(innerExpressions.First()));
                    nodeToReturn.AppendChild(condElement);

                    var consElement = _xmlDocument.CreateElement("CONSEQUENCE");
                    //consequence
                    consElement.AppendChild(ExpressionBaseToXmlImplementation(innerExpressions.Last()));
                    nodeToReturn.AppendChild(consElement);
                    // Replacing the local list stops the shared loop below from appending the
                    // inner expressions a second time next to CONDITION and CONSEQUENCE; the
                    // expression's own list is not changed.
                    innerExpressions = new List<ExpressionBase>(); //doesn't need
                    break;
                case ExpressionType.ExactlyOne:
                    // These hyphenated names differ from the enum member names and are the strings
                    // ExpressionTypeParse accepts for the three cardinality types.
                    nodeToReturn = _xmlDocument.CreateElement("EXACTLY-ONE");break;
                case ExpressionType.AtLeastOne:
                    nodeToReturn = _xmlDocument.CreateElement("AT-LEAST-ONE");break;
                case ExpressionType.AtMostOne:
                    nodeToReturn = _xmlDocument.CreateElement("AT-MOST-ONE");break;
                case ExpressionType.Term:
                    // Terms are built by ConvertExpressionTermToNode, which validates the operator
                    // and operands before creating anything.
                    nodeToReturn = ConvertExpressionTermToNode((ExpressionTerm)expression);
                    break;
                default:
                    throw new NotSupportedException("This expression type is unsupported.");
            }

            // Children are appended in list order, so the XML keeps the operand order of the
            // expression.
            foreach (var item in innerExpressions)
            {
                nodeToReturn.AppendChild(ExpressionBaseToXmlImplementation(item));
            }

            return nodeToReturn;
        }

        /// <summary>
        /// Writes a term as an operator element with a variable child first and the right operand
        /// second, e.g. an Equal term on variable v1 and named constant nc1 becomes EQ holding
        /// variable id="v1" then named-constant id="nc1".
        /// </summary>
        private XmlElement ConvertExpressionTermToNode(ExpressionTerm expressionTerm)
        {
            // Validation runs first so unsupported operators or operand kinds fail before any
            // element is created.
            CheckIfTermSupported(expressionTerm);

            var termNode = _xmlDocument.CreateElement(GetEquivalentXmlNameForTermOperator(expressionTerm.Operator));

            string variableId = expressionTerm.OperandLeft.GetId();
            var variableNode = _xmlDocument.CreateElement(ExpressionNodes.Variable);
            variableNode.SetAttribute(ExpressionNodeAttributes.Id, variableId);
            termNode.AppendChild(variableNode);

            var rightOperand = expressionTerm.OperandRight;
            if (rightOperand.OperandType == TermOperandType.NamedConstant)
            {
                var namedConstantId = rightOperand.GetId();
                var namedConstantNode = _xmlDocument.CreateElement(ExpressionNodes.NamedConstant);
                namedConstantNode.SetAttribute(ExpressionNodeAttributes.Id, namedConstantId);
                termNode.AppendChild(namedConstantNode);
            }
            else if (rightOperand.OperandType == TermOperandType.Constant)
            {
                var constValue = rightOperand.GetValue();
                var valueType = constValue.GetType();
                // The constant's runtime type selects the DataType, so the same operand class can
                // yield string, int or datetime.
                if (!TypeTranslator.TryGetValue(valueType, out DataType constDataType))
                {
                    throw new NotSupportedException($"'{valueType.FullName}' constant data type is not supported as the right operand type for ToXml conversion");
                }

                var constNode = _xmlDocument.CreateElement(ExpressionNodes.Constant);
                
                // The type name is written in lower case (string, int, datetime), which FromXml
                // parses back ignoring case.
                constNode.SetAttribute(ExpressionNodeAttributes.Type, constDataType.ToString().ToLowerInvariant());

                // Strings and ints are written with the invariant culture; DateTime values go
                // through DateTimeConverter.ToLocalString and are read back by FromXml with
                // DateTimeConverter.ParseFromLocal.
                constNode.InnerText = constDataType != DataType.DateTime ? Convert.ToString(constValue, CultureInfo.InvariantCulture) : DateTimeConverter.ToLocalString(null, (DateTime)constValue);
                termNode.AppendChild(constNode);
            }
            else
            {
                throw new NotSupportedException($"'{expressionTerm.OperandRight.OperandType}' operand type is not supported");
            }

            return termNode;
        }

        /// <summary>
        /// Maps the three supported operators to EQ, LE and GE;
        /// TryGetTermOperatorByAlgebraicNotation performs the reverse mapping when reading.
        /// </summary>
        private static string GetEquivalentXmlNameForTermOperator(TermOperator termOperator)
        {
            switch (termOperator)
            {
                case TermOperator.Equal:
                    return ExpressionNodes.Equal;
                case TermOperator.LessThanOrEqual:
                    return ExpressionNodes.LessThanOrEqual;
                case TermOperator.GreaterThanOrEqual:
                    return ExpressionNodes.GreaterThanOrEqual;
                default:
                    throw new NotSupportedException($"'{termOperator}' term operator is not supported for 'Expression to XML' conversion");
            }
        }

        /// <summary>
        /// Accepts only Equal, GreaterThanOrEqual and LessThanOrEqual terms whose left operand is a
        /// variable and whose right operand is a named constant or a constant; anything else,
        /// including a term with no right operand, throws NotSupportedException.
        /// </summary>
        private static void CheckIfTermSupported(ExpressionTerm term)
        {
            if ((term.Operator != TermOperator.Equal
                && term.Operator != TermOperator.GreaterThanOrEqual
                && term.Operator != TermOperator.LessThanOrEqual)
                || term.OperandLeft == null
                || term.OperandLeft.OperandType != TermOperandType.Variable
                || term.OperandRight == null
                || (term.OperandRight.OperandType != TermOperandType.NamedConstant
                    && term.OperandRight.OperandType != TermOperandType.Constant))
            {
                throw new NotSupportedException("The only \"Variable = Named Constant\" term type is supported.");
            }
        }

        /// <summary>
        /// Convert XmlNode to ExpressionBase.
        /// </summary>
        /// <param name="expressionNode">An provided xml to convert</param>
        /// <returns>ExpressionBase</returns>
        public ExpressionBase FromXml(XmlNode expressionNode)
        {
            // A null node yields null.
            if (expressionNode == null)
            {
                return null;
            }

            var xmlChildNodes = expressionNode.ChildNodes;
            // Names are matched ignoring case; an unrecognised name, such as the "expression"
            // wrapper written by ToXml, is read as AND.
            if (!ExpressionTypeParse.TryParseNodeToExpressionType(expressionNode.Name, true, out ExpressionType expressionType))
            {
                expressionType = ExpressionType.AND;
            }

			// A non-NOT node whose only child is a term element collapses to that term, so ToXml
			// output for a single term reads back as the term itself and not as an AND holding it;
			// NOT is excluded so the negation is kept.
			if (expressionType != ExpressionType.NOT && xmlChildNodes.Count == 1 &&
                TryGetTermOperatorByAlgebraicNotation(xmlChildNodes[0].Name, out TermOperator termOperator))
            {
                return GetExpressionTermFromNode(termOperator, xmlChildNodes[0]);
            }
            
            ExpressionBase expression = new ExpressionLogical(expressionType);
            if (expressionType == ExpressionType.NOT)
            {
                // A NOT with several children gets an AND inserted beneath it, so it holds one
                // operand, e.g. NOT over two EQ elements becomes NOT(AND(t1, t2)).
                ExpressionBase expressionToParseInnerExpressions = PrepareParentExpressionForChildNodesBasedOnTheirCount(expression, xmlChildNodes.Count);
                ParseChildNodesIntoInnerExpressions(expressionToParseInnerExpressions, xmlChildNodes);
            }
            else if (expressionType == ExpressionType.IMPLICATION
                && TryGetImplicationComponentChildNodes(expressionNode, out XmlNodeList conditionChildNodes, out XmlNodeList consequenceChildNodes))
            {
                // The condition children are added first and the consequence children second, each
                // wrapped in an AND when there are several, which gives the first/last layout
                // ToXml reads with First and Last.
                ExpressionBase expressionToParseInnerExpressions = PrepareParentExpressionForChildNodesBasedOnTheirCount(expression, conditionChildNodes.Count);
                ParseChildNodesIntoInnerExpressions(expressionToParseInnerExpressions, conditionChildNodes);

                expressionToParseInnerExpressions = PrepareParentExpressionForChildNodesBasedOnTheirCount(expression, consequenceChildNodes.Count);
                ParseChildNodesIntoInnerExpressions(expressionToParseInnerExpressions, consequenceChildNodes);
            }
            else
            {
                // All other types take their children directly as inner expressions.
                ParseChildNodesIntoInnerExpressions(expression, xmlChildNodes);
            }

            return expression;
        }

        /// <summary>
        /// Adds one inner expression per child whose name is a term operator or an expression type,
        /// recursing through FromXml for the latter; children with any other name, such as text or
        /// comment nodes, are skipped without error.
        /// </summary>
        private void ParseChildNodesIntoInnerExpressions(ExpressionBase parentExpression, XmlNodeList parentExpressionChildNodes)
        {
            foreach (XmlNode childNode in parentExpressionChildNodes)
            {
                string termName = childNode.Name;
                if (TryGetTermOperatorByAlgebraicNotation(termName, out TermOperator termOperator))
                {
                    parentExpression.InnerExpressions.Add(GetExpressionTermFromNode(termOperator, childNode));
                }
                else if (ExpressionTypeParse.TryParseNodeToExpressionType(termName, true, out ExpressionType expressionType))
                {
                    parentExpression.InnerExpressions.Add(FromXml(childNode));
                }
            }
        }
        /// <summary>
        /// Returns the node that should receive the children: for more than one child a new AND is
        /// added under the parent and returned, for zero or one the parent itself is returned.
        /// </summary>
        private static ExpressionBase PrepareParentExpressionForChildNodesBasedOnTheirCount(ExpressionBase parentExpression, int childNodeCount)
        {
            if (childNodeCount > 1)
            {
                ExpressionBase newParent = new ExpressionLogical(ExpressionType.AND);
                parentExpression.InnerExpressions.Add(newParent);
                return newParent;
            }
            return parentExpression;
        }
        /// <summary>
        /// Builds a term from an operator element with exactly two children, a variable and either
        /// a named-constant or a constant, in either order.
        /// </summary>
        private static ExpressionTerm GetExpressionTermFromNode(TermOperator termOperator, XmlNode termNode)
        {
            if(termNode.ChildNodes.Count != 2)
                throw new ArgumentException("Count of child nodes should equal to two (2)");
            // When the first child is not named variable, the last child is taken as the variable
            // and the first as the right operand.
            bool isFirstVariable = termNode.FirstChild.Name.Equals(ExpressionNodes.Variable, StringComparison.OrdinalIgnoreCase);
            var variableXmlElement = isFirstVariable ? termNode.FirstChild as XmlElement : termNode.LastChild as XmlElement;
            string variableId = variableXmlElement.GetAttribute(ExpressionNodeAttributes.Id);
            if (string.IsNullOrEmpty(variableId))
                throw new ArgumentException("Variable id should be set");
            
            var termOperandVariable = new TermOperandVariable(variableId);
            XmlNode namedConstantXmlNode = null;
            XmlElement constantXmlElement = null;
            
            XmlNode operandNode  = isFirstVariable ? termNode.LastChild : termNode.FirstChild;
            if (operandNode.Name.Equals(ExpressionNodes.NamedConstant, StringComparison.OrdinalIgnoreCase))
            {
                namedConstantXmlNode = operandNode;
            }
            else if (operandNode.Name.Equals(ExpressionNodes.Constant, StringComparison.OrdinalIgnoreCase))
            {
                constantXmlElement = operandNode as XmlElement;
            }

            ITermOperand termOperandConstant;
            if (namedConstantXmlNode == null)
            {
                if(constantXmlElement == null)
                    throw new ArgumentException("'named-constant' or 'constant' node must be presented");
                
                var constValue = constantXmlElement.InnerText;
                var constantType = constantXmlElement.GetAttribute(ExpressionNodeAttributes.Type);
                // The type attribute is parsed against DataType names ignoring case, e.g. "int"
                // gives DataType.Int; a missing attribute reads as an empty string, which does not
                // parse and throws.
                if (!System.Enum.TryParse(constantType, true, out DataType dataType))
                {
                    throw new ArgumentException($"Passed '{constantType}' data type is not a valid one for 'constant'");
                }
                switch (dataType)
                {
                    case DataType.String:
                        termOperandConstant = new TermOperandConstant<string>(new Constant<string>(constValue));
                        break;
                    case DataType.Int:
                        // int.Parse throws on text that is not an invariant-culture integer.
                        termOperandConstant = new TermOperandConstant<int>(new Constant<int>(int.Parse(constValue, CultureInfo.InvariantCulture)));
                        break;
                    case DataType.DateTime:
                        DateTime dateTime = DateTimeConverter.ParseFromLocal(null, constValue);
                        // Only whole dates are accepted: any nonzero time of day throws, while a
                        // value at midnight passes.
                        if (dateTime.TimeOfDay.TotalSeconds > 0)
                        {
                            throw new NotSupportedException(
                                $"The incoming '{constValue}' constant value doesn't match the supported formats\r\n\t\t\t\t\t\t\t ('yyyy-MM-dd', 'yyyy-MM-ddT00:00:00')\r\n\t\t\t\t\t\t\t for the 'datetime' type");
                        }
                        termOperandConstant = new TermOperandConstant<DateTime>(new Constant<DateTime>(dateTime));
                        break;
                    default:
                        throw new ArgumentException($"Data type '{dataType}' is not supported for 'constant'");
                }
            }
            else
            {
                // A named constant is stored by id alone; an empty or missing id throws.
                string namedConstantId = ((XmlElement)namedConstantXmlNode).GetAttribute(ExpressionNodeAttributes.Id);
                if (string.IsNullOrEmpty(namedConstantId))
                {
                    throw new ArgumentException("Named Constant id should be set");
                }

                termOperandConstant = new TermOperandNamedConstant(namedConstantId);
            }

            // The term comes from the shared ExpressionTermFlyweightFactory instance instead of
            // being constructed here.
            return ExpressionTermFlyweightFactory.Instance.GetExpressionTerm(termOperator, termOperandVariable, termOperandConstant);
        }

        /// <summary>
        /// Case-insensitive reverse of GetEquivalentXmlNameForTermOperator: EQ, GE and LE map to
        /// their operators, and any other name returns false with the default operator.
        /// </summary>
        private static bool TryGetTermOperatorByAlgebraicNotation(string algebraicNotation, out TermOperator termOperator)
        {
            if (ExpressionNodes.Equal.Equals(algebraicNotation, StringComparison.OrdinalIgnoreCase))
            {
                termOperator = TermOperator.Equal;
                return true;
            }
            if (ExpressionNodes.GreaterThanOrEqual.Equals(algebraicNotation, StringComparison.OrdinalIgnoreCase))
            {
                termOperator = TermOperator.GreaterThanOrEqual;
                return true;
            }
            if (ExpressionNodes.LessThanOrEqual.Equals(algebraicNotation, StringComparison.OrdinalIgnoreCase))
            {
                termOperator = TermOperator.LessThanOrEqual;
                return true;
            }

            termOperator = default(TermOperator);
            return false;
        }

        /// <summary>
        /// Checks the IMPLICATION layout and returns the child lists of CONDITION and CONSEQUENCE;
        /// any other layout throws instead of returning false, so a returned result is always true.
        /// </summary>
        private static bool TryGetImplicationComponentChildNodes(XmlNode implicationNode, out XmlNodeList conditionChildNodes, out XmlNodeList consequenceChildNodes)
        {
            if(implicationNode.ChildNodes.Count != 2)
                throw new ArgumentException("IMPLICATION node should always contain only two (2) child nodes: CONDITION and CONSEQUENCE");
            
            XmlNode condNode = implicationNode.FirstChild;
            if (!string.Equals(condNode.Name, ExpressionNodes.Condition, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("CONDITION node should be first node in IMPLICATION node");
            
            XmlNode consNode = implicationNode.LastChild;
            if (!string.Equals(consNode.Name, ExpressionNodes.Consequence, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("CONSEQUENCE node should be second node in IMPLICATION node");

            conditionChildNodes = condNode.ChildNodes;
            consequenceChildNodes = consNode.ChildNodes;
            return true;
        }
    }
    /// <summary>
    /// Element names shared by ToXml and FromXml; reading compares them ignoring case.
    /// </summary>
    class ExpressionNodes 
    {
        public const string Equal = "EQ";
        public const string GreaterThanOrEqual = "GE";
        public const string LessThanOrEqual = "LE";
        public const string Variable = "variable";
        public const string NamedConstant = "named-constant";
        public const string Constant = "constant";
        public const string Condition = "CONDITION";
        public const string Consequence = "CONSEQUENCE";
    }

    /// <summary>
    /// Attribute names: id identifies variables and named constants, type holds a constant's
    /// DataType.
    /// </summary>
    class ExpressionNodeAttributes 
    {
        public const string Id = "id";
        public const string Type = "type";
    }
}
