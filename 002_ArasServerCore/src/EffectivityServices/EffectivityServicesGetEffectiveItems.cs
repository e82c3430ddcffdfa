/*
 * Answers an OnGet request that filters items by an effectivity definition within an effectivity
 * scope, returning only the items whose stored definition the configurator solver finds effective.
 * Main validates the request, builds the scope and removes the definition criterion from the
 * request. It then fetches candidate items, either through the explicit parent ids supplied by
 * Query Builder or through the base get. ResolveExpressionItems removes non-effective items from
 * the response. In Query Builder execution the request is then rebuilt as an id list and fetched
 * again, and an empty result becomes a "no items found" fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.EffectivityServices
{
    internal class EffectivityServicesGetEffectiveItems : EffectivityServicesGetEffectiveItemsBase, IInternalMethod
    {
        /// <summary>
        /// Constant value.
        /// Query Builder provides this attribute with related data for getting of effective items only
        /// </summary>
        private const string QueryBuilderExecutionEngineValidationAttributeName = "queryValidationUuid";
        /// <summary>
        /// Constant value
        ///  Query Builder provides this attribute with parent ids for getting effective parent items for further processing of connections
        /// </summary>
        private const string QueryBuilderExecutionEngineParentIdsAttributeName = "parent_ids_for_effectivity_service";

        /// <summary>
        /// Creates the solver used in ResolveExpressionItems to decide which expression items are
        /// effective for the scope.
        /// </summary>
        private readonly Configurator.IConfiguratorModule _configurator;
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// Runs the source_id-filtered get when Query Builder supplies explicit parent ids.
        /// </summary>
        private readonly IGetItem _getItem;

        public EffectivityServicesGetEffectiveItems(
            Configurator.IConfiguratorModule configurator, IErrorLookup errorLookup, IGetItem getItem,
            ICacheEffectivityServices cacheEffectivityServices, ICacheItemType cacheItemType, ICacheMethod cacheMethod,
            Configurator.IScopeResolverModule scopeResolver, IServerConnection serverConnection
            ) : base(cacheEffectivityServices, cacheItemType, cacheMethod, scopeResolver, serverConnection)
        {
            _configurator = configurator;
            _errorLookup = errorLookup;
            _getItem = getItem;
        }

        /// <summary>
        /// Takes the request from inDom and writes the response into outDom. The order of steps
        /// matters: the definition node must be parsed before it is removed, and the response must
        /// be filtered before the query-execution re-fetch reads its ids.
        /// </summary>
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // Only OnGet events carry BaseGetItem, which is needed to delegate the actual fetch.
            OnGetEventArgs onGetEventArgs = eventData as OnGetEventArgs;
            if (onGetEventArgs is null) { throw new NotSupportedException("The method can be fired only for the OnGet event"); }

            // Hack to prevent exception throwing from getItem method in case when both query builder and legacy modes are executed.
            onGetEventArgs.TemporaryFlagForIR058161PreventsExceptionThrownFromGetItem = true;

            XmlElement notNullRequestItemXml = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            // The definition may sit directly under the Item or inside an and node; more than one
            // match throws. With no definition the request is an ordinary get and is passed
            // through unchanged.
            XmlElement rootDefinitionNodeXml = SelectSingleNodeOrThrowException(notNullRequestItemXml, SelectNodeVerificationBehavior.AtMostOne, "and/definition | definition");
            if (rootDefinitionNodeXml is null)
            {
                onGetEventArgs.BaseGetItem(outDom);
                return;
            }

            // Only an equality condition on the definition is accepted; any other condition value
            // throws.
            VerifyPermittedNodeAttributeValueOrThrowException(rootDefinitionNodeXml, "condition", new[] { "eq" });

            //Legacy requests items by their names using Request(Input) Item xml that looks like '<Item type="SomeType" action="get" select="property"><name condition="like">abc*</name></Item>'
            //That is why we need to load item name definition, because we replace the inputDom
            ItemTypeInfo requestedItemTypeInfo = GetItemTypeInfoByNotNullXmlItem(notNullRequestItemXml);

            //Find origin item type info to verify that the current ItemType is PolySource for effs_Expression_Poly ItemType
            VerifyItemTypeIsRequiredPolySourceOrThrowException(requestedItemTypeInfo.Id);

            // Exactly one effs_scope_id node is required, unlike the optional definition, because
            // the scope is mandatory for resolving effectivity.
            XmlElement effectivityScopeVariableFieldValueXml = SelectSingleNodeOrThrowException(notNullRequestItemXml, SelectNodeVerificationBehavior.ExactlyOne, "and/effs_scope_id | effs_scope_id");
            VerifyPermittedNodeAttributeValueOrThrowException(effectivityScopeVariableFieldValueXml, "condition", new[] { "eq" });

            string effectivityScopeId = effectivityScopeVariableFieldValueXml.InnerText;
            if (string.IsNullOrEmpty(effectivityScopeId))
            {
                throw new ArgumentException($"'effs_scope_id' node must have a proper value: '{effectivityScopeVariableFieldValueXml.OuterXml}'");
            }

            // The scope is built and checked before any item is fetched, so a bad scope fails
            // without a database round trip.
            Configurator.Scope effectivityScope = BuildEffectivityScope(effectivityScopeId);
            VerifyPermittedScopeContent(effectivityScope);

            //This check is done for getting better, earlier and understandable error message for the users
            Configurator.ExpressionBase rootDefinitionExpression = GetExpressionFromExpressionString(rootDefinitionNodeXml.InnerText);
            // These terms from the requested definition are later passed to the solver together
            // with each stored item's definition.
            Dictionary<string, List<Configurator.ExpressionTerm>> paramExpressionTermsGroupedByVariableIds
                = GetTermsFromInputDefinitionExpressionGroupedByVariableIdsWithCheck(rootDefinitionExpression);
            
            // The definition is not a real property filter, so it is removed from the request
            // before the base get runs.
            RemoveIncomingCriteriaNodes(new XmlNode[] { rootDefinitionNodeXml });

            SetSelectAttrBeforeContinueOnGet(notNullRequestItemXml);
 
            bool isQueryExecution = IsQueryExecution(notNullRequestItemXml);
            string sourceIds = notNullRequestItemXml.GetAttribute(QueryBuilderExecutionEngineParentIdsAttributeName);
            // Falls back to the base get when this is not a Query Builder execution, no parent ids
            // are given, or the parent-based get returns a fault.
            if (!isQueryExecution || String.IsNullOrEmpty(sourceIds) || !GetExpressionItemsBasedOnExplicitParents(sourceIds, notNullRequestItemXml, outDom))
            {
                onGetEventArgs.BaseGetItem(outDom);
            }
            // A fault from either fetch is returned as is, with no effectivity filtering.
            if (Soap.HasAnyFault((outDom)))
            {
                return;
            }

            // Removes from outDom every item whose definition is not effective in the scope.
            ResolveExpressionItems(outDom, effectivityScope, paramExpressionTermsGroupedByVariableIds);

            const string queryItemByItemName = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                                               "/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                                               "/Result";
            XmlNode responseItemByItemNameNodeXml = outDom.SelectSingleNode(queryItemByItemName);

            // For Query Builder the filtered ids become the new request, for example ids A and B
            // give id in 'A','B' with select id, and the base get is run again into outDom.
            if (isQueryExecution)
            {
                XmlNodeList nodes = responseItemByItemNameNodeXml.SelectNodes("./Item");
                AdjustRequestNodeForQueryExecutionCount(
                    notNullRequestItemXml,
                    nodes.Cast<XmlNode>().Select(itemNode => XmlItem.GetItemProperty(itemNode, "id"))
                );

                onGetEventArgs.BaseGetItem(outDom);
            }

            // An empty Result after filtering is turned into a GetItem_NoItemsFound fault that
            // quotes the whole incoming request.
            if (!responseItemByItemNameNodeXml.HasChildNodes)
            {
                string errorMessage = $"No items of type '{requestedItemTypeInfo.Name}' found using the criteria: \r\n{inDom.OuterXml}\r\n";
                Soap.SetErrorMessage(outDom, FaultCodes.GetItem_NoItemsFound, errorMessage);
            }
        }

        /// <summary>
        /// True only when the Query Builder validation attribute is present with a non-empty value;
        /// a missing attribute reads as empty and gives false.
        /// </summary>
        internal static bool IsQueryExecution(XmlElement requestItemXml)
        {
            if (!string.IsNullOrEmpty(requestItemXml.GetAttribute(QueryBuilderExecutionEngineValidationAttributeName)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rewrites the request in place so that source_id uses an in condition over the given
        /// parent ids. It then runs the get against the request's owning document and reports
        /// success only when the response has no fault.
        /// </summary>
        private bool GetExpressionItemsBasedOnExplicitParents(string sourceIds, XmlElement requestItemXml, XmlDocument outDom)
        {
            XmlItem.SetItemProperty(requestItemXml, "source_id", sourceIds);
            XmlItem.SetItemPropertyAttribute(requestItemXml, "source_id", "condition", "in");

            var owner = requestItemXml.OwnerDocument;
            _getItem.GetItem(owner, outDom);
          
            return !Soap.HasAnyFault(outDom);
        }

        /// <summary>
        /// The requested ItemType id must appear among the related ids of the effectivity
        /// expression poly item, otherwise processing stops with NotSupportedException.
        /// </summary>
        private void VerifyItemTypeIsRequiredPolySourceOrThrowException(string itemTypeId)
        {
            if (!EffsExpressionPolyItemMorphaeRelatedIds.Contains(itemTypeId))
            {
                throw new NotSupportedException($"'{itemTypeId}' ItemType should be a poly source for the '{effsExpressionPolyItemTypeName}' ItemType to be processed properly");
            }
        }

        /// <summary>
        /// Detaches each node from its parent; a null or empty list does nothing.
        /// </summary>
        private static void RemoveIncomingCriteriaNodes(IList<XmlNode> xmlNodesToBeRemoved)
        {
            if (xmlNodesToBeRemoved != null && xmlNodesToBeRemoved.Any())
            {
                foreach(XmlNode xmlNode in xmlNodesToBeRemoved)
                {
                    xmlNode.ParentNode.RemoveChild(xmlNode);
                }
            }
        }
        /// <summary>
        /// Clears every child criterion of the request, so only the id list built from the
        /// effective items constrains the repeated get.
        /// </summary>
        private static void AdjustRequestNodeForQueryExecutionCount(
            XmlElement itemXmlElement,
            IEnumerable<string> effectiveItemIds
        )
        {
            while (itemXmlElement.ChildNodes.Count > 0)
            {
                itemXmlElement.RemoveChild(itemXmlElement.FirstChild);
            }
            // Each id is wrapped in single quotes and joined by commas to form the value of the in
            // condition.
            XmlItem.SetItemProperty(itemXmlElement, "id", $"'{string.Join("','", effectiveItemIds)}'");
            XmlItem.SetItemPropertyAttribute(itemXmlElement, "id", "condition", "in");
            itemXmlElement.SetAttribute("select", "id");

        }

        /// <summary>
        /// Appends the properties that later steps depend on; for example select "name" becomes
        /// "name,id,definition,source_id".
        /// </summary>
        private static void SetSelectAttrBeforeContinueOnGet(XmlElement itemXmlElement)
        {
            // GetAttribute returns an empty string for a missing attribute, which already selects
            // every property, so the attribute is then left unset. Duplicated properties
            // are not removed.
            string selectAttrValue = itemXmlElement.GetAttribute("select") ?? "";
            if (string.IsNullOrEmpty(selectAttrValue))
            {
                return;
            }
            //We should get the id property too because we need to remove the worst Items from the result Dom in further processing
            //We should get definition because we need the whole expression for validation item' eligibility
            //We should get source because GetItemFop requires it for effs_Expression_Poly processing
            selectAttrValue += ",id,definition,source_id";  
            itemXmlElement.SetAttribute("select", selectAttrValue);
        }

        /// <summary>
        /// Filters the response in place. Only items with a non-empty definition that parses to an
        /// expression are candidates, and any candidate the solver does not return is removed.
        /// Items without a definition are never removed.
        /// </summary>
        private void ResolveExpressionItems(XmlDocument expressionItemsDom, Configurator.Scope scope,
            Dictionary<string, List<Configurator.ExpressionTerm>> inputDefinitionTermsGroupedByVariableIds)
        {
            // Both maps are keyed by the item's id attribute, so each id is evaluated once.
            Dictionary<string, XmlElement> expressionItemIdToXmlElementDictionary = new Dictionary<string, XmlElement>(); ;
            Dictionary<string, Configurator.ExpressionBase> itemIdToDefinitionExpressionToResolveDictionary = new Dictionary<string, Configurator.ExpressionBase>();

            const string queryItemByItemName = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                                                   "/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                                                   "/Result";
            XmlNode responseItemByItemNameNodeXml = expressionItemsDom.SelectSingleNode(queryItemByItemName);

            foreach (XmlNode item in responseItemByItemNameNodeXml.SelectNodes("./Item"))
            {
                string expression = item.SelectSingleNode("definition")?.InnerText;
                if (!String.IsNullOrEmpty(expression))
                {
                    XmlElement itemXmlElement = (XmlElement) item;
                    // The id is read from the Item element's attribute, not from an id property
                    // node.
                    string itemId = itemXmlElement.GetAttribute("id");

                    // When the response holds the same id twice, only the first element is checked
                    // and removed if needed; later duplicates stay in the result.
                    if (!itemIdToDefinitionExpressionToResolveDictionary.Keys.Contains((itemId)))
                    {
                        Configurator.ExpressionBase termsExpressionToResolve = GetExpressionFromExpressionString(expression);
                        // A definition that yields no expression is skipped, so its item stays in
                        // the result.
                        if (termsExpressionToResolve != null)
                        {
                            expressionItemIdToXmlElementDictionary.Add(itemId, itemXmlElement);
                            // Each stored expression is checked for eligibility before being
                            // handed to the solver, so an ineligible expression throws rather than
                            // being silently dropped.
                            VerifyEligibilityOfEffectivityItemExpressionTerms(termsExpressionToResolve);
                            itemIdToDefinitionExpressionToResolveDictionary.Add(itemId, termsExpressionToResolve);
                        }
                    }
                }
            }

            //Filter out items according to all checks
            if (itemIdToDefinitionExpressionToResolveDictionary.Keys.Count == 0)
            {
                return;
            }

            var paramExpressionTermsFromScopeConfinguratorProvidesName = GetTermsFromScopeGroupedByVariableIdsWithCheck(scope);

            HashSet<string> resultEffectiveItemIds;
            // The solver is disposed as soon as the effective ids are computed.
            using (var scopeSolver = _configurator.CreateSolver(scope, true))
            {
                resultEffectiveItemIds = GetResolvedEffectivityItemIds(scopeSolver, paramExpressionTermsFromScopeConfinguratorProvidesName, inputDefinitionTermsGroupedByVariableIds, itemIdToDefinitionExpressionToResolveDictionary);
            }

            //Leave only actual items
            foreach (KeyValuePair<string, XmlElement> itemIdToXmlElement in expressionItemIdToXmlElementDictionary)
            {
                string itemId = itemIdToXmlElement.Key;
                if (!resultEffectiveItemIds.Contains(itemId))
                {
                    XmlElement element = itemIdToXmlElement.Value;
                    element.ParentNode.RemoveChild(element);
                }
            }
        }
    }
}
