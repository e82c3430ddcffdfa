/*
 * Helpers that decide which effectivity items hold under a scope and a condition. They check
 * request XML, build a Scope from an effs_scope item's builder method, and split expressions into
 * terms grouped by the left operand's variable id. Each term is checked against the operators and
 * operand types allowed, and constant terms are compared pairwise so the solver gets matching or
 * negated terms. GetResolvedEffectivityItemIds combines these pieces into one AND expression per
 * candidate and keeps each candidate for which the solver finds a combination. The injected caches
 * and services are shared by all methods, and one lazily filled id set is kept per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.Configurator;
using System.Xml;

namespace Aras.Server.Core.EffectivityServices
{
    using Innovator = Aras.IOM.Innovator;
    using Item = Aras.IOM.Item;

    /// <summary>
    /// Holds the injected caches and connection so instance helpers can look up item types, methods
    /// and scopes; the static helpers need none of this state.
    /// </summary>
    internal class EffectivityServicesGetEffectiveItemsBase
    {
        /// <summary>
        /// Tells SelectSingleNodeOrThrowException how many XPath matches it may accept before
        /// throwing.
        /// </summary>
        internal enum SelectNodeVerificationBehavior
        {
            /// <summary>
            /// Zero matches throw ArgumentNullException and more than one throws ArgumentException,
            /// so a returned element is always the only match.
            /// </summary>
            ExactlyOne, 
            /// <summary>
            /// Zero matches return null instead of throwing, but two or more matches still throw
            /// ArgumentException.
            /// </summary>
            AtMostOne
        }

        /// <summary>
        /// <p>Item type name used by EffectivityServices as value of scope item's 'id' property.</p>
        /// </summary>
        protected const string effsScopeItemTypeName = "effs_scope";

        /// <summary>
        /// <p>Тype name of verifying base ineligibility criteria. This criteria is used by EffectivityServices to get eligible base items.</p>
        /// </summary>
        protected const string effsExpressionPolyItemTypeName = "effs_expression";

        /// <summary>
        /// <p>Accessor to the service resolving requests to settings of effectivity services.</p>
        /// </summary>
        private readonly ICacheEffectivityServices _cacheEffectivityServices;

        /// <summary>
        /// <p>Accessor to the service resolving requests to all item type's info</p>
        /// </summary>
        private readonly ICacheItemType _cacheItemType;

        /// <summary>
        /// <p>Accessor to the service resolving requests to method's info.</p>
        /// </summary>
        private readonly ICacheMethod _cacheMethod;

        /// <summary>
        /// <p>Accessor to the service resolving requests to scope of effectivity services to resolve it by own approach.</p>
        /// </summary>
        private readonly Aras.Server.Core.Configurator.IScopeResolverModule _scopeResolver;

        /// <summary>
        /// <p>Accessor to the service resolving requests to server connection.</p>
        /// </summary>
        private readonly IServerConnection _serverConnection;

        /// <summary>
        /// <p>Cached IDs of polymorphic item's related items. Used to resolve verified ineligible items for the incoming filter.</p>
        /// </summary>
        private HashSet<string> _effsExpressionPolyItemMorphaeRelatedIds = null;
        /// <summary>
        /// Filled on first read and then reused, so later changes in the item type cache are not
        /// seen by this instance.
        /// </summary>
        protected HashSet<string> EffsExpressionPolyItemMorphaeRelatedIds
        {
            get
            {
                if (_effsExpressionPolyItemMorphaeRelatedIds != null)
                {
                    return _effsExpressionPolyItemMorphaeRelatedIds;
                }
                // Looks up the effs_expression item type by name rather than by id.
                ItemTypeInfo rootItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, effsExpressionPolyItemTypeName);
                // Copying into a HashSet drops duplicate ids and makes membership checks
                // constant-time.
                _effsExpressionPolyItemMorphaeRelatedIds = new HashSet<string>(rootItemTypeInfo.MorphaeRelatedIds);
                return _effsExpressionPolyItemMorphaeRelatedIds;
            }
        }

        /// <summary>
        /// Stores the dependencies without null checks, so a missing one fails only when a method
        /// that uses it runs.
        /// </summary>
        internal EffectivityServicesGetEffectiveItemsBase(ICacheEffectivityServices cacheEffectivityServices, ICacheItemType cacheItemType, ICacheMethod cacheMethod, Configurator.IScopeResolverModule scopeResolver, IServerConnection serverConnection)
        {
            _cacheEffectivityServices = cacheEffectivityServices;
            _cacheItemType = cacheItemType;
            _cacheMethod = cacheMethod;
            _scopeResolver = scopeResolver;
            _serverConnection = serverConnection;
        }

        /// <summary>
        /// A typeId attribute on the element wins. Only when it is empty or absent is the type name
        /// resolved to an id through the cache. For example, an element with type="Part" and no
        /// typeId is looked up by the id the cache returns for that name.
        /// </summary>
        protected internal ItemTypeInfo GetItemTypeInfoByNotNullXmlItem(XmlElement itemXmlElement)
        {
            // XmlElement.GetAttribute returns an empty string for an absent attribute, which is
            // why IsNullOrEmpty covers both cases.
            string typeId = itemXmlElement.GetAttribute("typeId");
            if (string.IsNullOrEmpty(typeId))
            {
                typeId = _cacheItemType.GetItemTypeId(itemXmlElement.GetAttribute("type"));
                if (string.IsNullOrEmpty(typeId))
                {
                    // The (message, inner) overload is used so the text becomes the exception
                    // message, not the parameter name.
                    throw new ArgumentNullException(@"The 'typeId' or 'type' attributes are not defined for the request item", (Exception)null);
                }
            }
            ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, typeId);
            return itemTypeInfo;
        }

        /// <summary>
        /// A null element returns null before the XPath is checked, so an empty XPath passes
        /// silently in that case.
        /// </summary>
        protected internal static XmlElement SelectSingleNodeOrThrowException(XmlElement itemXmlElement, SelectNodeVerificationBehavior selectNodeVerificationBehavior, string nodeSelectXPath)
        {
            if (itemXmlElement == null) return null;
            if (string.IsNullOrEmpty(nodeSelectXPath)) throw new ArgumentNullException("nodeSelectXPath");
            XmlNodeList requiredConstraintNodes = itemXmlElement.SelectNodes(nodeSelectXPath);
            // Zero matches is the only case where the two behaviours differ.
            if (requiredConstraintNodes.Count == 0)  // The node with choosing XPath not found
            {
                if (selectNodeVerificationBehavior == SelectNodeVerificationBehavior.ExactlyOne)
                {
                    throw new ArgumentNullException(FormattableString.Invariant($@"The required node cannot be found by the following XPath: '{nodeSelectXPath}' at: '{itemXmlElement.OuterXml}'"), (Exception)null);
                }
                else if (selectNodeVerificationBehavior == SelectNodeVerificationBehavior.AtMostOne)
                {   // In this case a producing method must return 'null' if there is no such the node
                    return null;
                }
                else
                {
                    // Reached only when a value outside the two defined enum members is cast in.
                    throw new NotSupportedException();
                }
            }
            else if (((selectNodeVerificationBehavior == SelectNodeVerificationBehavior.ExactlyOne) || (selectNodeVerificationBehavior == SelectNodeVerificationBehavior.AtMostOne)) && requiredConstraintNodes.Count != 1)
            {
                throw new ArgumentException(FormattableString.Invariant($@"Not a single node by the following XPath: '{nodeSelectXPath}' at: '{itemXmlElement.OuterXml}'"));
            }

            // Exactly one match remains. The as cast yields null if that match is an attribute or
            // text node rather than an element.
            return requiredConstraintNodes[0] as XmlElement;
        }

        /// <summary>
        /// An absent or empty attribute passes. Otherwise its value must equal one of the permitted
        /// values, ignoring case; for example, with permitted values {"a", "b"} the value "B"
        /// passes and "c" throws.
        /// </summary>
        protected internal static void VerifyPermittedNodeAttributeValueOrThrowException(XmlElement xmlElement, string attributeName, string[] permittedAttributeValues)
        {
            if (xmlElement == null)
            {
                throw new ArgumentNullException("xmlElement");
            }
            if (permittedAttributeValues == null)
            {
                throw new ArgumentNullException("permittedAttributeValues");
            }

            string xmlElementVerifyingAttributeValue = xmlElement.GetAttribute(attributeName);
            // Any stops at the first permitted value that matches case-insensitively.
            if (!string.IsNullOrEmpty(xmlElementVerifyingAttributeValue) && !permittedAttributeValues.Any(permittedAttributeValue => permittedAttributeValue.Equals(xmlElementVerifyingAttributeValue, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(FormattableString.Invariant($@"The node cannot accept the attribute 'condition=""{xmlElementVerifyingAttributeValue}""' in '{xmlElement.OuterXml}'"));
            }
        }

        /// <summary>
        /// Gets the builder method id stored for the scope id, then that method's name. It then
        /// creates an effs_scope item whose action is the method name and whose id is the scope id,
        /// and hands the item to the scope resolver.
        /// </summary>
        protected internal Scope BuildEffectivityScope(string effsScopeId)
        {
            if (string.IsNullOrEmpty(effsScopeId))
            {
                throw new ArgumentNullException("effsScopeId");
            }
            string idOfMethodToResolveScope = _cacheEffectivityServices.GetEffsScopeBuilderMethodIdByScopeId(effsScopeId);
            // An empty id means either the scope item has no builder_method or the scope item was
            // not found; the message covers both.
            if (string.IsNullOrEmpty(idOfMethodToResolveScope))
            {
                throw new ArgumentNullException(FormattableString.Invariant($@"The 'builder_method' property is not set at {effsScopeId} {effsScopeItemTypeName} item or the item doesn't exist"));
            }
            // Building of an scope's item to resolve it by method
            CacheMethodInfo builderMethodInfo = _cacheMethod.GetMethodInfo(idOfMethodToResolveScope);
            // The second newItem argument is the item's action, so the builder method's name goes
            // to the resolver as the action.
            Item builderItem = new Innovator(_serverConnection).newItem(effsScopeItemTypeName, builderMethodInfo.Name);
            // The scope id is set so the resolver works on the requested effs_scope item.
            builderItem.setID(effsScopeId);

            return _scopeResolver.BuildScope(builderItem);
        }

        /// <summary>
        /// Only a non-null scope with an empty rule list passes; any rule throws.
        /// </summary>
        protected internal static void VerifyPermittedScopeContent(Scope scope)
        {
            if (scope == null)
            {
                throw new ArgumentException("Effectivity Services Scope can not be null");
            }
            if (scope.RuleList.Count > 0)
            {
                throw new NotSupportedException("Rules are not supported for Effectivity Services Scope");
            }
        }

        /// <summary>
        /// Returns null for an empty string and for a parsed node without children, so callers must
        /// handle a missing expression.
        /// </summary>
        protected internal static ExpressionBase GetExpressionFromExpressionString(string expressionInPlainText)
        {
            if (string.IsNullOrEmpty(expressionInPlainText)) return null;
            XmlNode productViewConstraint = CfgInternalMethodHelper.GetXmlNodeFromString(expressionInPlainText);
            if (!productViewConstraint.HasChildNodes) return null;
            // Converts the XML node into the expression object model through the shared converter
            // instance.
            ExpressionBase createdNodeExpressionBase = ExpressionConverter.Instance.FromXml(productViewConstraint);
            return createdNodeExpressionBase;
        }

        /// <summary>
        /// Merges the terms from every rule definition into one dictionary keyed by variable id.
        /// Each term is checked on the way in. For example, rule 1 with v1 = 3 and rule 2 with v1
        /// &gt;= 1 give v1: [= 3, &gt;= 1]. A null scope or an empty rule list returns an empty
        /// dictionary.
        /// </summary>
        protected internal Dictionary<string, List<ExpressionTerm>> GetTermsFromScopeGroupedByVariableIdsWithCheck(Scope scope)
        {
            Dictionary<string, List<ExpressionTerm>> termsGroupedByVariableIds = new Dictionary<string, List<ExpressionTerm>>();
            if (scope?.RuleList == null || !scope.RuleList.Any())
            {
                return termsGroupedByVariableIds;
            }

            // The allowed values are combined as flags;
            // VerifyTermForAcceptableOperatorAndOperandsAndThrowException accepts a term only if
            // its value lies within this mask.
            TermOperator supportedTermOperatorsForRuleDefinitionExpr = TermOperator.Equal | TermOperator.GreaterThanOrEqual | TermOperator.LessThanOrEqual;
            TermOperandType supportedTermOperandLeftForRuleDefinitionExpr = TermOperandType.Variable;
            TermOperandType supportedTermOperandRightForRuleDefinitionExpr = TermOperandType.Constant | TermOperandType.NamedConstant;

            foreach (Rule rule in scope.RuleList)
            {
                ExpressionBase ruleDefinitionExpression = rule.Definition;
                Dictionary<string, List<ExpressionTerm>> eachRuleExpressionTermsGroupedByVariableIds = GetTermsFromExpressionGroupedByVariableIds(ruleDefinitionExpression);
                foreach (KeyValuePair<string, List<ExpressionTerm>> eachGroupFromWholeExpression in eachRuleExpressionTermsGroupedByVariableIds)
                {
                    string variableId = eachGroupFromWholeExpression.Key;
                    List<ExpressionTerm> terms = eachGroupFromWholeExpression.Value;
                    terms.ForEach(term => VerifyTermForAcceptableOperatorAndOperandsAndThrowException(term,
                                                                                                      supportedTermOperatorsForRuleDefinitionExpr,
                                                                                                      supportedTermOperandLeftForRuleDefinitionExpr,
                                                                                                      supportedTermOperandRightForRuleDefinitionExpr));

                    // A variable already seen in an earlier rule gets the new terms appended to
                    // its existing list, so the list from the first rule grows.
                    if (termsGroupedByVariableIds.Keys.Contains(variableId))
                    {
                        termsGroupedByVariableIds[variableId].AddRange(terms);
                    }
                    else
                    {
                        // The list from the per-rule dictionary is stored directly; it is created
                        // fresh in each GetTermsFromExpressionGroupedByVariableIds call.
                        termsGroupedByVariableIds.Add(variableId, terms);
                    }
                }
            }
            return termsGroupedByVariableIds;
        }

        /// <summary>
        /// Input criteria are stricter than rule definitions. Only Equal terms with a variable on
        /// the left and a constant or named constant on the right are accepted. The inner
        /// expressions must all be terms.
        /// </summary>
        protected internal Dictionary<string, List<ExpressionTerm>> GetTermsFromInputDefinitionExpressionGroupedByVariableIdsWithCheck(ExpressionBase inputDefinitionExpression)
        {
            Dictionary<string, List<ExpressionTerm>> termsFromIncomingCriteriaExpression = GetTermsFromExpressionGroupedByVariableIds(inputDefinitionExpression);

            // Verifying of expression terms found
            TermOperator verifyingTermOperatiors = TermOperator.Equal;
            TermOperandType verifyingTermOperandLeft = TermOperandType.Variable;
            TermOperandType verifyingTermOperandRight = TermOperandType.Constant | TermOperandType.NamedConstant;
            // Flattens the grouped lists so every term is checked regardless of variable.
            List<ExpressionTerm> expressionTermsToVerifyAcceptableOperatorAndOperands = (from terms in termsFromIncomingCriteriaExpression.Values from term in terms select term).ToList();
            // Terms are checked before the nesting check below, so an unsupported operator is
            // reported first.
            expressionTermsToVerifyAcceptableOperatorAndOperands.ForEach(term => VerifyTermForAcceptableOperatorAndOperandsAndThrowException(term, verifyingTermOperatiors, verifyingTermOperandLeft, verifyingTermOperandRight));

            // A null input skips the nesting check and returns the empty dictionary built above.
            if (inputDefinitionExpression != null)
            {
                // Verifying of incoming filter on containing of logical expressions. They are not supported by verifying base.
                if ((from expr in inputDefinitionExpression.InnerExpressions where expr.ExpressionType != ExpressionType.Term select expr).Any())
                {
                    throw new NotSupportedException(FormattableString.Invariant($@"Only terms expression type is supported. The expression causes error is: '{ExpressionConverter.Instance.ToXml(inputDefinitionExpression).OuterXml}'"));
                }
            }
            return termsFromIncomingCriteriaExpression;
        }

        /// <summary>
        /// Only direct terms count. For a single term the result has one key; for a logical
        /// expression its InnerTerms are grouped by the left operand's id. A null expression, or a
        /// non-term with no inner expressions, gives an empty dictionary. Other methods here call
        /// this virtual method, so an override changes their grouping too.
        /// </summary>
        protected internal virtual Dictionary<string, List<ExpressionTerm>> GetTermsFromExpressionGroupedByVariableIds(ExpressionBase expression)
        {
            Dictionary<string, List<ExpressionTerm>> result = new Dictionary<string, List<ExpressionTerm>>();
            if (expression == null)
            {
                return result;
            }
            // A non-term expression with nothing inside contributes no terms.
            if (expression.ExpressionType != ExpressionType.Term && (!expression.InnerExpressions.Any()))
            {
                return result;
            }

            List<ExpressionTerm> expressionTerms;  // This variable will contain only 'ExpressionType.Term' type terms to process it hereinafter
            if (expression.ExpressionType == ExpressionType.Term)
            {
                expressionTerms = new List<ExpressionTerm>();
                expressionTerms.Add(expression as ExpressionTerm);
            }
            else
            {
                expressionTerms = (expression as ExpressionLogical).InnerTerms;
            }

            foreach (ExpressionTerm currentTerms in expressionTerms)
            {
                // The grouping key is the id of the left operand, which the verifiers require to
                // be a variable.
                string variableOfCurrentTermId = currentTerms.OperandLeft.GetId();
                // Add the same variable's IDs into one list
                DictHelper.AddToList(result, variableOfCurrentTermId, currentTerms);
            }
            return result;
        }

        /// <summary>
        /// Uses the same rules as scope rule definitions: =, &gt;= or &lt;=, with a variable on the
        /// left and a constant or named constant on the right. Only the expression itself, if it is
        /// a term, or its InnerTerms are checked.
        /// </summary>
        protected internal static void VerifyEligibilityOfEffectivityItemExpressionTerms(ExpressionBase effectivityExpression)
        {
            TermOperator verifyingTermOperatiors = TermOperator.Equal | TermOperator.GreaterThanOrEqual | TermOperator.LessThanOrEqual;
            TermOperandType verifyingTermOperandLeft = TermOperandType.Variable;
            TermOperandType verifyingTermOperandRight = TermOperandType.Constant | TermOperandType.NamedConstant;

            List<ExpressionTerm> expressionTermsToVerify;  // This variable will contain only 'ExpressionType.Term' type terms to process it hereinafter
            if (effectivityExpression.ExpressionType == ExpressionType.Term)
            {
                expressionTermsToVerify = new List<ExpressionTerm>();
                expressionTermsToVerify.Add(effectivityExpression as ExpressionTerm);
            }
            else
            {
                expressionTermsToVerify = (effectivityExpression as ExpressionLogical).InnerTerms;
            }
            foreach (ExpressionTerm currentTerms in expressionTermsToVerify)
            {
                VerifyTermForAcceptableOperatorAndOperandsAndThrowException(currentTerms, verifyingTermOperatiors, verifyingTermOperandLeft, verifyingTermOperandRight);
            }
        }

        /// <summary>
        /// A null term is ignored. Otherwise the operator, left operand type and right operand type
        /// must each be a subset of the matching mask. For example, with the mask Equal |
        /// GreaterThanOrEqual, the operator LessThanOrEqual ANDs to zero, which differs from
        /// LessThanOrEqual, so it throws.
        /// </summary>
        protected internal static void VerifyTermForAcceptableOperatorAndOperandsAndThrowException(ExpressionTerm term, TermOperator supportedTermOperators, TermOperandType supportedOperandLeftTypes, TermOperandType supportedOperandRightTypes)
        {
            if (term == null) return;
            
            TermOperator currentTermVerifyingOperator = term.Operator;
            // ANDing with the mask keeps only the allowed bits, so the result equals the term's
            // value only when all its bits are allowed.
            if ((supportedTermOperators & currentTermVerifyingOperator) != currentTermVerifyingOperator)
            {
                throw new NotSupportedException(FormattableString.Invariant($@"{currentTermVerifyingOperator} term operator isn't supported. The expression causes error is: '{ExpressionConverter.Instance.ToXml(term).OuterXml}'"));
            }

            TermOperandType currentTermVerifyingOperandLeft = term.OperandLeft.OperandType;
            if ((supportedOperandLeftTypes & currentTermVerifyingOperandLeft) != currentTermVerifyingOperandLeft)
            {
                throw new NotSupportedException(FormattableString.Invariant($@"{currentTermVerifyingOperandLeft} term's left operand type isn't supported. The expression causes error is: '{ExpressionConverter.Instance.ToXml(term).OuterXml}'"));
            }

            TermOperandType currentTermVerifyingOperandRight = term.OperandRight.OperandType;
            if ((supportedOperandRightTypes & currentTermVerifyingOperandRight) != currentTermVerifyingOperandRight)
            {
                throw new NotSupportedException(FormattableString.Invariant($@"{currentTermVerifyingOperandRight} term's right operand type isn't supported. The expression causes error is: '{ExpressionConverter.Instance.ToXml(term).OuterXml}'"));
            }
        }

        /// <summary>
        /// This is an iterator, so even the null check on leftTermSet runs only once the result is
        /// enumerated. A null or empty right set passes the left terms through unchanged. Otherwise
        /// each left term is paired with each right term, so |left| × |right| expressions come out.
        /// Each is either the left term or NOT of it.
        /// </summary>
        protected internal static IEnumerable<ExpressionBase> ComputeConstantTermsIntersecting(IEnumerable<ExpressionTerm> leftTermSet, IEnumerable<ExpressionTerm> rightTermSet)
        {
            if (leftTermSet == null)
            {
                throw new ArgumentNullException("leftTermSet");
            }
            if (rightTermSet == null || !rightTermSet.Any())
            {
                foreach (ExpressionTerm eachTermFromLeftSet in leftTermSet)
                {
                    yield return eachTermFromLeftSet;
                }
                yield break;
            }

            // Computing of all constants intersection
            // One term means one constant condition to be applied to the single filtered property
            foreach (ExpressionTerm leftTem in leftTermSet)
            {
                // The left term's constant decides the comparison type. Each right constant is
                // cast to that same type, so it must hold a value of that CLR type.
                Type leftTermRightOperandValueType = leftTem.OperandRight.GetValue().GetType();
                DataType leftTermRightOperandDataType;
                // TypeTranslator maps the CLR type to a DataType; an unmapped type throws before
                // any pair is compared.
                if (!ExpressionConverter.TypeTranslator.TryGetValue(leftTermRightOperandValueType, out leftTermRightOperandDataType))
                {
                    throw new NotSupportedException(FormattableString.Invariant($@"'{leftTermRightOperandValueType.FullName}' constant data type isn't supported for computing constants intersecting"));
                }

                foreach (ExpressionTerm rightTermToCompare in rightTermSet)
                {
                    bool currentConstantsIntersect;
                    // Exhaustingly checks every type of the filtered property with a value type
                    if (leftTermRightOperandDataType == DataType.Int)
                    {
                        // The right term's value goes in as left and the left term's value as
                        // right, so the test reads rightValue OP leftValue. For example, the left
                        // term v >= 5 against the right term v = 7 checks 7 >= 5, which is true.
                        currentConstantsIntersect = ComputeConstantsIntersecting(leftTem.Operator, (int)rightTermToCompare.OperandRight.GetValue(), (int)leftTem.OperandRight.GetValue());
                    }
                    else if (leftTermRightOperandDataType == DataType.String)
                    {
                        currentConstantsIntersect = ComputeConstantsIntersecting(leftTem.Operator, (string)rightTermToCompare.OperandRight.GetValue(), (string)leftTem.OperandRight.GetValue());
                    }
                    else if (leftTermRightOperandDataType == DataType.DateTime)
                    {
                        currentConstantsIntersect = ComputeConstantsIntersecting(leftTem.Operator, (DateTime)rightTermToCompare.OperandRight.GetValue(), (DateTime)leftTem.OperandRight.GetValue());
                    }
                    else
                    {
                        throw new NotSupportedException(FormattableString.Invariant($@"'{leftTermRightOperandDataType}' constant data type isn't supported for computing constants intersecting"));
                    }

                    if (currentConstantsIntersect)
                    {
                        // The constants agree, so the left term is kept as is.
                        yield return leftTem;
                    }
                    else
                    {
                        // The constants disagree, so the left term is negated. With v >= 5 against
                        // v = 3, this yields NOT(v >= 5), and the solver is told the term must not
                        // hold.
                        yield return new ExpressionLogical(ExpressionType.NOT) { InnerExpressions = { leftTem } };
                    }
                }
            }
        }

        /// <summary>
        /// Supports =, &gt;= and &lt;= on integers; any other operator throws.
        /// </summary>
        protected internal static bool ComputeConstantsIntersecting(TermOperator @operator, int left, int right)
        {
            if (@operator == TermOperator.Equal)
            {
                return left == right;
            }
            if (@operator == TermOperator.GreaterThanOrEqual)
            {
                return left >= right;
            }
            if (@operator == TermOperator.LessThanOrEqual)
            {
                return left <= right;
            }
            throw new NotSupportedException(FormattableString.Invariant($@"{@operator} term operator isn't supported for computing constants intersecting"));
        }

        /// <summary>
        /// Same rules as the integer overload, applied to DateTime values.
        /// </summary>
        protected internal static bool ComputeConstantsIntersecting(TermOperator @operator, DateTime left, DateTime right)
        {
            if (@operator == TermOperator.Equal)
            {
                return left == right;
            }
            if (@operator == TermOperator.GreaterThanOrEqual)
            {
                return left >= right;
            }
            if (@operator == TermOperator.LessThanOrEqual)
            {
                return left <= right;
            }
            throw new NotSupportedException(FormattableString.Invariant($@"{@operator} term operator isn't supported for computing constants intersecting"));
        }

        /// <summary>
        /// Only Equal is allowed, with ordinal case-sensitive comparison. A string constant under
        /// &gt;= or &lt;= passes the term verifiers but throws here.
        /// </summary>
        protected internal static bool ComputeConstantsIntersecting(TermOperator @operator, string left, string right)
        {
            if (@operator == TermOperator.Equal)
            {
                return left.Equals(right, StringComparison.Ordinal);
            }
            throw new NotSupportedException(FormattableString.Invariant($@"{@operator} term operator isn't supported for computing constants intersecting"));
        }

        // 'eligibilityCriteriaTermsGroupedByVariableIds' is a dictionary to be in 'OR' bool mode;
        // at the same time 'expressionTermsFromIncomingsFilterGroupedByVariableIds' is a dictionary to be in 'AND' bool mode by its design
        protected internal HashSet<string> GetResolvedEffectivityItemIds(IScopeSolver solver, Dictionary<string, List<ExpressionTerm>> scopeTermsGroupedByVariableIds, Dictionary<string, List<ExpressionTerm>> effConditionTermsGroupedByVariableIds, Dictionary<string, ExpressionBase> potentialEffectiveItemsToBeResolved)
        {
            // For each candidate expression this method builds one AND expression. It combines the
            // scope-versus-condition constant results, the condition's named-constant terms, the
            // candidate itself, and the candidate-versus-condition constant results. A candidate
            // id is kept when the solver finds at least one combination for it.
            if (solver == null)
            {
                throw new ArgumentNullException("solver");
            }
            if (potentialEffectiveItemsToBeResolved == null)
            {
                throw new ArgumentNullException("potentialEffectiveItemsToBeResolved");
            }
            
            HashSet<string> resolvedEffectiveItemIds = new HashSet<string>();
            // No candidates means no solver calls and an empty result.
            if (!potentialEffectiveItemsToBeResolved.Keys.Any())
            {
                return resolvedEffectiveItemIds;
            }

            IList<Variable> allScopeVariables = solver.Scope.VariableList;

            // Only the first scope variable is requested, which is enough to learn whether any
            // solution exists. An empty variable list passes null to the solver.
            List<Variable> requiredScopeVariables = (allScopeVariables.Count <= 0) ?
                null :
                new List<Variable>() { allScopeVariables.First() };

            // The first variable is obligatory to find a value by the constraint expression - the result value will be selected from it
            ExpressionLogical leftSet = GetComputedConstantTermsInSingleExpression(scopeTermsGroupedByVariableIds, effConditionTermsGroupedByVariableIds);
            foreach (KeyValuePair<string, ExpressionBase> ineligibleBaseExpressionFilterToResolve in potentialEffectiveItemsToBeResolved)
            {
                string currentInelifibleBaseExpressionFilterId = ineligibleBaseExpressionFilterToResolve.Key;
                ExpressionBase inelifibleBaseExpressionFilterToResolve = ineligibleBaseExpressionFilterToResolve.Value;
                // A null candidate expression throws instead of being skipped, so ids processed
                // earlier are lost along with the result.
                if (inelifibleBaseExpressionFilterToResolve == null)
                {
                    throw new ArgumentNullException(FormattableString.Invariant($@"'{currentInelifibleBaseExpressionFilterId}' key of the '{nameof(potentialEffectiveItemsToBeResolved)}' incoming dictionary has a null value"), (Exception)null);
                }

                // Required machine configuration or verifying result
                ExpressionLogical expressionToVerify = new ExpressionLogical(ExpressionType.AND);
                // A null or empty intersection adds nothing, so the AND is not padded with an
                // empty group.
                if (leftSet != null && leftSet.InnerExpressions.Any())
                {
                    expressionToVerify.InnerExpressions.Add(leftSet);
                }
                if (effConditionTermsGroupedByVariableIds != null)
                {
                    // Only NamedConstant terms of the condition are added directly; its Constant
                    // terms take part only through the computed intersections.
                    expressionToVerify.InnerExpressions.AddRange((from term in (from selector in effConditionTermsGroupedByVariableIds from term in selector.Value select term) where term.OperandRight.OperandType == TermOperandType.NamedConstant select term).ToList());
                }

                // Adding of verifying eligible machine expression
                expressionToVerify.InnerExpressions.Add(inelifibleBaseExpressionFilterToResolve);
                // Getting of constants intersection from the machine and incoming filter
                Dictionary<string, List<ExpressionTerm>> rightSet = GetTermsFromExpressionGroupedByVariableIds(inelifibleBaseExpressionFilterToResolve);
                // The candidate's terms supply the operators. For example, the candidate v1 >= 10
                // against the condition v1 = 12 checks 12 >= 10 and keeps v1 >= 10. Against v1 = 8
                // it adds NOT(v1 >= 10) beside the candidate itself, an AND that cannot be
                // satisfied.
                ExpressionLogical constantsIntersection = GetComputedConstantTermsInSingleExpression(rightSet, effConditionTermsGroupedByVariableIds);
                if (constantsIntersection != null && constantsIntersection.InnerExpressions.Any())
                {
                    expressionToVerify.InnerExpressions.Add(constantsIntersection);
                }

                // Searching of one variable's combination ('SINGLE SOLUTION'), i.e. result value, that satisfies the configured expression in result
                bool doesInelifibleBaseExpressionFilterVerifyMachine = solver.FindAllCombinations(requiredScopeVariables, expressionToVerify).Any();
                // Any combination found is enough to keep the candidate's id.
                if (doesInelifibleBaseExpressionFilterVerifyMachine)
                {
                    resolvedEffectiveItemIds.Add(currentInelifibleBaseExpressionFilterId);
                }
            }

            return resolvedEffectiveItemIds;
        }

        /// <summary>
        /// Returns null when either dictionary is null or empty. Otherwise it returns an AND,
        /// possibly empty, of the results for variable ids present in both. Only Constant right
        /// operands are compared, and the terms from the first dictionary supply the operators and
        /// the yielded terms.
        /// </summary>
        protected internal virtual ExpressionLogical GetComputedConstantTermsInSingleExpression(Dictionary<string, List<ExpressionTerm>> leftSet, Dictionary<string, List<ExpressionTerm>> rightSet)
        {
            ExpressionLogical constantsIntersection = null;
            if (leftSet != null && leftSet.Keys.Any() && rightSet != null && rightSet.Keys.Any())
            {
                constantsIntersection = new ExpressionLogical(ExpressionType.AND);
                foreach (string leftVariableId in leftSet.Keys)
                {
                    if (rightSet.ContainsKey(leftVariableId))
                    {
                        // Right set must be effectivity criteria in fact
                        IEnumerable<ExpressionTerm> rightSetConstantTerms = leftSet[leftVariableId].Where(term => term.OperandRight.OperandType == TermOperandType.Constant);
                        IEnumerable<ExpressionTerm> leftSetConstantTerms = rightSet[leftVariableId].Where(term => term.OperandRight.OperandType == TermOperandType.Constant);
                        // AddRange enumerates the iterator immediately, so any type or operator
                        // exceptions surface here.
                        constantsIntersection.InnerExpressions.AddRange(ComputeConstantTermsIntersecting(rightSetConstantTerms, leftSetConstantTerms));
                    }
                }
            }
            return constantsIntersection;
        }
    }
}
