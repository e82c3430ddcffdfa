/*
 * Handles an OnGet request that asks for controlled items to be filtered by effectivity
 * expressions. Main first looks for an OR element flagged with EFFSENABLERESOLUTIONTEMPORARYFLAG =
 * '1'; without it, the get runs unchanged. With it, the OR is validated against an embedded
 * schema, its Relationships are moved onto the item, and the scope and optional definition
 * expression are read. The request is then widened so results carry source_id, id and definition,
 * and the ordinary get runs. The returned items become units (a tree when repeatProp is set) and
 * are walked breadth-first through a configurator solver. Items holding expression relationships
 * that fail to resolve are then removed from the result.
 */
namespace Aras.Server.Core.EffectivityServices
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Schema;

    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.Configurator;

    #endregion

    internal class EffectivityServicesGetEffectiveExpressionControlledItems : EffectivityServicesGetEffectiveItemsBase, IInternalMethod
    {
        /// <summary>
        /// The text of this embedded XSD holds the ##EFFS_EXPRESSION_TYPE_PATTERN## placeholder,
        /// which is filled per request before the schema is compiled.
        /// </summary>
        private const string ResolutionRequestXmlSchemaResourceName = "Aras.Server.Core.InternalMethods.EffectivityServices.EffectivityServicesExpressionControlledItemResolutionRequestSchema.xsd";

        /// <summary>
        /// XPath 1.0 has no upper-case function, so translate maps a–z in the local name to A–Z.
        /// This lets 'or', 'Or' and 'OR' pass the same test. Only ASCII letters are mapped.
        /// </summary>
        private const string LocalNameToUpperCaseXPathFunction = @"translate(local-name(),'abcdefghijklmnopqrstuvwxyz','ABCDEFGHIJKLMNOPQRSTUVWXYZ')";

        private readonly ICacheRelationshipType _cacheRelationshipType;

        private readonly IConfiguratorModule _configurator;

        private readonly IErrorLookup _errorLookup;

        public EffectivityServicesGetEffectiveExpressionControlledItems(
            ICacheRelationshipType cacheRelationshipType,
            IConfiguratorModule configurator,
            IErrorLookup errorLookup,
            ICacheEffectivityServices cacheEffectivityServices,
            ICacheItemType cacheItemType,
            ICacheMethod cacheMethod,
            IScopeResolverModule scopeResolver,
            Aras.IOM.IServerConnection serverConnection) : base(cacheEffectivityServices, cacheItemType, cacheMethod, scopeResolver, serverConnection)
        {
            this._cacheRelationshipType = cacheRelationshipType;
            this._configurator = configurator;
            this._errorLookup = errorLookup;
        }

        /// <summary>
        /// eventData must be OnGetEventArgs. Its BaseGetItem runs the ordinary get into outDom,
        /// which is either returned as is or filtered afterwards.
        /// </summary>
        public void Main(XmlDocument inDom, XmlDocument outDom, Object eventData)
        {
            var onGetEventArgs = eventData as OnGetEventArgs;

            if (onGetEventArgs == null)
            {
                throw new NotSupportedException("The method can be fired only for the OnGet event");
            }

            onGetEventArgs.TemporaryFlagForIR058161PreventsExceptionThrownFromGetItem = true;

            var itemXmlElement = Soap.GetNotNullRequestItem(inDom, this._errorLookup);

            var effsExpressionRelationshipTypesInfo = this.GetEffsExpressionRelationshipTypesInfo(itemXmlElement);

            // The names and ids of these types build both the XPath for relationship items and the
            // schema pattern.
            var itemRelationshipNodesXPath = GetRelationshipItemNodesXPath(effsExpressionRelationshipTypesInfo);

            // Returns false when the flagged OR element is absent, so the request goes on as an
            // ordinary get. A flagged OR that breaks the schema throws instead.
            if (!ConfirmIncomingRequestRequiresResolutionAndCheckRequestFormat(itemXmlElement, effsExpressionRelationshipTypesInfo))
            {
                onGetEventArgs.BaseGetItem(outDom);

                return;
            }

            // This call must follow the check above, which guarantees the flagged OR exists. It
            // must also precede the next select, because the relationship XPath starts at
            // Relationships under the item, and that element sits inside the OR until this call
            // moves it.
            AdjustRequestNodeToRemoveConditionallyRequiredNodes(itemXmlElement);

            // Exactly one expression relationship is accepted. Its effs_scope_id supplies the
            // scope and its definition supplies the input expression.
            var effsExpressionRelationshipXmlElement = SelectSingleNodeOrThrowException(
                                                                itemXmlElement,
                                                                SelectNodeVerificationBehavior.ExactlyOne,
                                                                itemRelationshipNodesXPath);

            var effsScopeXmlElement = SelectSingleNodeOrThrowException(
                                                    effsExpressionRelationshipXmlElement,
                                                    SelectNodeVerificationBehavior.ExactlyOne,
                                                    "effs_scope_id");

            var scopeId = effsScopeXmlElement.InnerText;
            if (string.IsNullOrEmpty(scopeId))
            {
                throw new ArgumentException($"'effs_scope_id' node must have a proper value: '{effsScopeXmlElement.OuterXml}'");
            }

            var effectivityScope = BuildEffectivityScope(scopeId);

            VerifyPermittedScopeContent(effectivityScope);

            var definitionXmlElement = SelectSingleNodeOrThrowException(
                effsExpressionRelationshipXmlElement, SelectNodeVerificationBehavior.AtMostOne, "definition");

            // The definition node may be absent (AtMostOne), which reads as no definition. The
            // node is removed from the criteria later, so it is not used as a plain property
            // filter.
            ExpressionBase expressionBase = GetExpressionFromExpressionString(definitionXmlElement?.InnerText);

            // Result can have more than 1 element of the same Variable type.
            Dictionary<string, List<ExpressionTerm>> termsFromInputDefinitionExpressionGroupedByVariableIds =
                GetTermsFromInputDefinitionExpressionGroupedByVariableIdsWithCheck(expressionBase);

            // These edits turn the request into a plain get. The item select gains source_id for
            // tree building, the relationship select gains id and definition, isCriteria is set to
            // 0, and the definition node is removed.
            AdjustRootRequestNodeBeforeContinueOnGet(itemXmlElement);

            AdjustEffsExpressionRelationshipRequestNodeBeforeContinueOnGet(effsExpressionRelationshipXmlElement, definitionXmlElement == null ? null : new XmlNode[] { definitionXmlElement });

            // Convert the 'criteria' into the ordinary 'get' request and get request DOM.
            // Get Value with the created 'get' request.
            onGetEventArgs.BaseGetItem(outDom);

            // Do not need to proceed if an error were returned from GetItem AML
            if (Soap.HasAnyFault(outDom))
            {
                return;
            }

            // repeatProp names the property that links an item to its related item. When it is
            // empty, the returned items are treated as a flat list of roots.
            string itemTypeGetItemRepeatRepeatPropValue = itemXmlElement.GetAttribute("repeatProp");

            var controlledItemUnits = ConstructControlledItemUnitTreeAndGetRoots(outDom, itemRelationshipNodesXPath, itemTypeGetItemRepeatRepeatPropValue);

            var resolvedControlledItems = GetResolvedControlledItemUnits(controlledItemUnits, effectivityScope, termsFromInputDefinitionExpressionGroupedByVariableIds);

            var resultXmlNode = outDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");

            // Only Result items that contain a matching expression relationship are candidates for
            // removal. Such an item is dropped when its id is not among the resolved units. Items
            // with no expression relationship stay in the result.
            var resolvedControlledItemIds = new HashSet<string>(resolvedControlledItems.Select(item => item.ControlledItemId));

            foreach (var itemNodeNotToBeIncludedInResult in resultXmlNode.SelectNodes("Item[" + itemRelationshipNodesXPath + "]").Cast<XmlNode>().Where(itemNode => !resolvedControlledItemIds.Contains(BaseXml.GetNodeElement(itemNode, "id"))))
            {
                // Remove unnecessary nodes.
                itemNodeNotToBeIncludedInResult.ParentNode.RemoveChild(itemNodeNotToBeIncludedInResult);
            }

            // Update Soap in case of empty Result
            if (!resultXmlNode.HasChildNodes)
            {
                // Filtering can leave Result with no child nodes. In that case a NoItemsFound
                // fault that quotes the whole input request is set on outDom.
                var itemTypeInfo = GetItemTypeInfoByNotNullXmlItem(itemXmlElement);
                var noItemsFoundDescriptionMessage = $"No items of type '{itemTypeInfo.Name}' found using the criteria: {"\r\n"}{inDom.OuterXml}{"\r\n"}";
                Soap.SetErrorMessage(outDom, FaultCodes.GetItem_NoItemsFound, noItemsFoundDescriptionMessage);
            }
        }

        /// <summary>
        /// Returns false only when no flagged OR element exists. Otherwise the OR is validated
        /// against the embedded XSD, whose placeholder is replaced by an anchored alternation of
        /// the expression relationship type names. Any validation message makes it throw
        /// XmlSchemaValidationException, listing every message.
        /// </summary>
        internal static bool ConfirmIncomingRequestRequiresResolutionAndCheckRequestFormat(XmlElement itemXmlElement, IEnumerable<RelationshipTypeInfo> effsExpressionRelationshipTypesInfo)
        {
            var orXmlElementWithTemporaryFlag = SelectSingleNodeOrThrowException(
                                                        itemXmlElement,
                                                        SelectNodeVerificationBehavior.AtMostOne, $"*[{LocalNameToUpperCaseXPathFunction} = 'OR'][@*[{LocalNameToUpperCaseXPathFunction} = 'EFFSENABLERESOLUTIONTEMPORARYFLAG'] = '1']");

            if (orXmlElementWithTemporaryFlag == null)
            {
                return false;
            }

            var xmlSchemaSet = new XmlSchemaSet();

            using (Stream schemaXsdStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResolutionRequestXmlSchemaResourceName))
            {
                using (StreamReader schemaXsdStreamReader = new StreamReader(schemaXsdStream))
                {
                    var schemaXsdContent = schemaXsdStreamReader.ReadToEnd();
                    // Example: types named X and Y give the pattern ^(X|Y)$, and with no types it
                    // is ^().
                    var pattern = $"^({string.Join("|", effsExpressionRelationshipTypesInfo.Select(relTypeInfo => relTypeInfo.Name))})$";
                    using (var xmlStringReaderToIncludEffsExpressionRelationshipTypesPattern = new StringReader(schemaXsdContent.Replace("##EFFS_EXPRESSION_TYPE_PATTERN##", pattern)))
                    {
                        using (var xmlSchemaReader = XmlReader.Create(xmlStringReaderToIncludEffsExpressionRelationshipTypesPattern))
                        {
                            xmlSchemaSet.Add(null, xmlSchemaReader);
                        }
                    }
                }
            }

            // The flag attribute may use any letter case in the request. The first
            // case-insensitive match in the OR's outer XML is rewritten to one fixed spelling, and
            // the root is renamed to lowercase or, so the validated XML always has the same names.
            var effsEnableResolutionTemporaryFlagRegExp = new Regex("EFFSENABLERESOLUTIONTEMPORARYFLAG", RegexOptions.IgnoreCase);
            var xmlRequestWithTemporaryFlagToEffsEnableResolutionTemporaryFlag
                    = effsEnableResolutionTemporaryFlagRegExp.Replace(orXmlElementWithTemporaryFlag.OuterXml, "effsEnableResolutionTemporaryFlag", 1);

            var schemaValidationErrorBuilder = new StringBuilder();

            var xdocument = XDocument.Parse(xmlRequestWithTemporaryFlagToEffsEnableResolutionTemporaryFlag);
            xdocument.Root.Name = "or";
            xdocument.Validate(
                        xmlSchemaSet,
                        (sender, args) =>
                        {
                            schemaValidationErrorBuilder.AppendWindowsLine(args.Message);
                        });

            if (schemaValidationErrorBuilder.Length > 0)
            {
                throw new XmlSchemaValidationException(
                                "The required request format for enabling controlled items resolution mode isn't respected:\r\n" + schemaValidationErrorBuilder?.ToString());
            }

            return true;
        }

        /// <summary>
        /// Reads this item type's relationship types from the cache and keeps those whose
        /// RelationshipId is in EffsExpressionPolyItemMorphaeRelatedIds. The query is deferred, so
        /// each enumeration filters again.
        /// </summary>
        private IEnumerable<RelationshipTypeInfo> GetEffsExpressionRelationshipTypesInfo(XmlElement itemXmlElement)
        {
            var itemTypeInfo = GetItemTypeInfoByNotNullXmlItem(itemXmlElement);

            return this._cacheRelationshipType.GetRelTypesList(itemTypeInfo.Id, false)
                                              .Where(relationshipTypeInfo => EffsExpressionPolyItemMorphaeRelatedIds.Contains(relationshipTypeInfo.RelationshipId));
        }

        private static string GetRelationshipItemNodesXPath(IEnumerable<RelationshipTypeInfo> relationshipTypesInfo)
        {
            var itemNodesXPathStringBuilder = new StringBuilder();
            foreach (var relationshipTypeInfo in relationshipTypesInfo)
            {
                if (itemNodesXPathStringBuilder.Length > 0)
                {
                    itemNodesXPathStringBuilder.Append(" | ");
                }

                itemNodesXPathStringBuilder.Append($"Relationships/Item[@type='{relationshipTypeInfo.Name}' or @typeId='{relationshipTypeInfo.Id}']");
            }

            return itemNodesXPathStringBuilder.ToString();
        }

        /// <summary>
        /// Moves the Relationships element out of the flagged OR onto the item, then deletes the OR
        /// with its remaining contents. It requires exactly one flagged OR that holds exactly one
        /// Relationships element.
        /// </summary>
        internal static void AdjustRequestNodeToRemoveConditionallyRequiredNodes(XmlElement itemXmlElement)
        {
            var orXmlElementWithTemporaryFlag = SelectSingleNodeOrThrowException(
                                                        itemXmlElement,
                                                        SelectNodeVerificationBehavior.ExactlyOne,
                                              $"*[{LocalNameToUpperCaseXPathFunction} = 'OR'][@*[{LocalNameToUpperCaseXPathFunction} = 'EFFSENABLERESOLUTIONTEMPORARYFLAG'] = '1']");

            var relationshipsXmlElement = SelectSingleNodeOrThrowException(
                                                orXmlElementWithTemporaryFlag,
                                                SelectNodeVerificationBehavior.ExactlyOne,
                                                "Relationships");

            // Appending a node that is already in the document moves it, so it is out of the OR
            // before the OR is removed.
            itemXmlElement.AppendChild(relationshipsXmlElement);
            orXmlElementWithTemporaryFlag.ParentNode.RemoveChild(orXmlElementWithTemporaryFlag);
        }

        private static void AdjustRootRequestNodeBeforeContinueOnGet(XmlElement itemXmlElement)
        {
            // GetAttribute returns an empty string for a missing attribute, which already selects
            // every property, source_id among them, so the attribute is then left unset.
            if (string.IsNullOrEmpty(itemXmlElement.GetAttribute("select")))
            {
                return;
            }

            // Example: select="name,item_number" becomes "name,item_number,source_id". The tree
            // builder reads source_id from each returned item.
            var selectIdProperties = itemXmlElement.GetAttribute("select") + $",source_id";
            itemXmlElement.SetAttribute("select", selectIdProperties);
        }

        /// <summary>
        /// Widens the relationship request so each returned regulator carries id and definition,
        /// which GetResolvedControlledItemUnits reads. It then removes the given nodes; a null or
        /// empty list removes nothing.
        /// </summary>
        private static void AdjustEffsExpressionRelationshipRequestNodeBeforeContinueOnGet(XmlElement itemXmlElement, IList<XmlNode> xmlNodesToBeRemoved)
        {
            var selectPropertiesStringBuilder = new StringBuilder(itemXmlElement.GetAttribute("select") ?? string.Empty);

            // id and definition are needed later to read each regulator's expression and key it by
            // id. A missing select already selects every property, so it is then left unset.
            if (selectPropertiesStringBuilder.Length > 0)
            {
                selectPropertiesStringBuilder.Append(",id,definition");

                itemXmlElement.SetAttribute("select", selectPropertiesStringBuilder.ToString());
            }
            itemXmlElement.SetAttribute("isCriteria", "0");

            // Remove node
            if (xmlNodesToBeRemoved != null && xmlNodesToBeRemoved.Any())
            {
                foreach (var nodeToBeRemoved in xmlNodesToBeRemoved)
                {
                    nodeToBeRemoved.ParentNode.RemoveChild(nodeToBeRemoved);
                }
            }
        }

        /// <summary>
        /// Reads every Item under the SOAP Result, accepting an envelope in the SOAP namespace or
        /// in none. Each item is wrapped with the expression relationship items beneath it as its
        /// regulators. A returned item without an id throws during enumeration.
        /// </summary>
        private static HashSet<ControlledItemUnit> ConstructControlledItemUnitTreeAndGetRoots(XmlDocument outDom, string effsExpressionRelationshipNodeXPath, string getItemRepeatConfigRepeatPropAttributeValue)
        {
            var items = outDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result").SelectNodes("Item").Cast<XmlNode>();

            var controlledItemUnits = items.ConvertToControlledItemsUnits(
                itemNode => itemNode.SelectNodes(effsExpressionRelationshipNodeXPath).Cast<XmlNode>());

            // With repeatProp set, units are linked wherever one unit's repeatProp value equals
            // another unit's source_id, and only the roots come back.
            if (!string.IsNullOrEmpty(getItemRepeatConfigRepeatPropAttributeValue))
            {
                return controlledItemUnits.ConstructTreeAndGetRootsBasedOnSourceRelatedRelations(getItemRepeatConfigRepeatPropAttributeValue);
            }

            return new HashSet<ControlledItemUnit>(controlledItemUnits);
        }

        /// <summary>
        /// Walks the units breadth-first from the roots, using one solver created for the scope and
        /// disposed at the end. A unit is resolved when it has no usable regulator expression, or
        /// when the solver's ids include any of its regulators' ids. Only a resolved unit's
        /// SubUnits are queued, so a branch below an unresolved unit is skipped unless another
        /// resolved parent reaches it.
        /// </summary>
        private HashSet<ControlledItemUnit> GetResolvedControlledItemUnits(
            HashSet<ControlledItemUnit> controlledItemRootUnits,
            Scope scope,
            Dictionary<string, List<ExpressionTerm>> inputDefinitionTermsGroupedByVariableIds)
        {
            var resolvedControlledItems = new HashSet<ControlledItemUnit>();

            using (var solver = this._configurator.CreateSolver(scope, true))
            {
                Dictionary<string, List<ExpressionTerm>> termsFromScopeGroupedByVariableIds =
                    GetTermsFromScopeGroupedByVariableIdsWithCheck(scope);

                // A unit with several parents can be queued more than once, and this set ensures
                // it is evaluated once.
                var processedControlledItems = new HashSet<ControlledItemUnit>();
                var bfsQueue = new Queue<ControlledItemUnit>(controlledItemRootUnits);
                while (bfsQueue.Count > 0)
                {
                    var controlledItem = bfsQueue.Dequeue();
                    if (processedControlledItems.Contains(controlledItem))
                    {
                        continue;
                    }

                    processedControlledItems.Add(controlledItem);

                    // Expressions are keyed by each regulator's id attribute, and a repeated id
                    // keeps its first expression.
                    var expressions = new Dictionary<string, ExpressionBase>();

                    foreach (var regulatorExpressionNode in controlledItem.RegulatorExpressionNodes)
                    {
                        var expressionString = regulatorExpressionNode.SelectSingleNode("definition")?.InnerText;

                        if (string.IsNullOrEmpty(expressionString))
                        {
                            // On one of details above we have unexpected/unrecognized expression
                            // null or empty business definitions aren't allowed on search and it shouldn't be happen that null or empty get passed
                            expressions.Clear();

                            break;
                        }

                        var modelId = ((XmlElement)regulatorExpressionNode).GetAttribute("id");

                        if (!expressions.Keys.Contains(modelId))
                        {
                            ExpressionBase expression = GetExpressionFromExpressionString(expressionString);
                            // An expression that cannot be parsed clears every collected
                            // expression, the same as an empty definition does.
                            if (expression == null)
                            {
                                expressions.Clear();

                                break;
                            }

                            VerifyEligibilityOfEffectivityItemExpressionTerms(expression);
                            expressions.Add(modelId, expression);
                        }
                    }

                    // When the unit has no regulators, or one of them was empty or unparseable,
                    // the unit counts as resolved without calling the solver.
                    if (expressions.Keys.Count == 0)
                    {
                        resolvedControlledItems.Add(controlledItem);
                        bfsQueue.EnqueueRange(controlledItem.SubUnits);

                        continue;
                    }

                    // Example: regulators R1 and R2, and the solver returns {R2, Z}. The
                    // intersection {R2} is not empty, so the unit is kept and its children are
                    // queued. An empty intersection drops the unit and leaves its subtree out of
                    // this walk.
                    var controlledItemIds = GetResolvedEffectivityItemIds(
                                                        solver,
                                                        termsFromScopeGroupedByVariableIds,
                                                        inputDefinitionTermsGroupedByVariableIds,
                                                        expressions);
                    if (controlledItemIds.Intersect(expressions.Keys).Any())
                    {
                        resolvedControlledItems.Add(controlledItem);
                        bfsQueue.EnqueueRange(controlledItem.SubUnits);
                    }
                }
            }

            return resolvedControlledItems;
        }
    }
}
