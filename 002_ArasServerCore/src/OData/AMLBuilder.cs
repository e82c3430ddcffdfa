/*
 * Translates an OData request (the resource path segments, HTTP method, query options and JSON
 * body exposed by an IODataRules) into an AML XmlDocument of nested Item elements. Parse walks the
 * path segments in order. It builds Item, property and Relationships elements, lets
 * ApplyHttpMethodRules choose the final action, and fills the innermost node from the JSON body.
 * It then applies the query options, which cover select, expand, orderBy, top, skip, filter,
 * language and paging. A path whose last segment is a method goes instead to ProcessMethodRequest.
 * Filters are turned recursively into AND, OR and NOT groups whose property conditions come from
 * BuildPropertiesChain. The document being built lives in a field that only Parse creates, so the
 * builders that use that field depend on Parse having started first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Aras.Server.Core.OData
{
    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// Holds per-request state. Each Parse call replaces the document field, so an instance builds
    /// one document at a time, and any earlier result stops being the target of later edits.
    /// </summary>
    class AMLBuilder
    {
        /// <summary>
        /// The AML document under construction. It stays null until Parse assigns a new one, and
        /// ProcessSystemSegment, ProcessMethodRequest, ApplyHttpMethodRules and the short
        /// CreateItemElement overload all write into it.
        /// </summary>
        private XmlDocument _amlDoc = null;
        private readonly IODataMetadata _metadata = null;
        /// <summary>
        /// May be null when the two-argument constructor is used. Its only use is in
        /// CreateItemElement, which asks it for a new id for POST items that have none.
        /// </summary>
        private readonly IGuidModule _guidModule;
        private readonly IODataRules _oDataRules;

        /// <summary>
        /// Passes a null GUID module, so this overload fits only requests for which
        /// CreateItemElement never has to generate an id, that is, where no POST item is created
        /// without an id.
        /// </summary>
        public AMLBuilder(IODataRules oDataRules, IODataMetadata metadata) : this(oDataRules, metadata, null)
        {
        }

        /// <summary>
        /// Rules and metadata are required and checked here, so later null checks on them are
        /// unnecessary. The GUID module is stored as given.
        /// </summary>
        public AMLBuilder(IODataRules oDataRules, IODataMetadata metadata, IGuidModule guidModule)
        {
            this._oDataRules = oDataRules ?? throw new ArgumentNullException(nameof(oDataRules));
            this._metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
            this._guidModule = guidModule;
        }

        /// <summary>
        /// Builds the AML for the current request. For example, a GET on A('1')/B, where B is an
        /// ItemType segment, yields an Item of type A with action get and id 1, holding a
        /// Relationships element with an Item of type B. Property segments nest a property element
        /// with a related Item inside it. Then method rules, the body and the query options are
        /// applied to the innermost node.
        /// </summary>
        internal XmlDocument Parse(string body)
        {
            var path = this._oDataRules.ResourceSegments;
            var prevSegment = (Segment)null;
            // Becomes true once a segment names a non-item property. After that, only system
            // segments such as $value or $ref may follow.
            bool lastSegmentIsSimpleProperty = false;

            // Rejects an empty path before ElementAt(0) and Last() are used on it.
            if (this._oDataRules.ResourceSegments.Count == 0)
            {
                throw new ArgumentException("Resouce path is empty");
            }

            _amlDoc = BaseXml.CreateNewXMLDocument();

            // Starting action for every generated Item: get for GET, edit for anything else.
            // ApplyHttpMethodRules later overwrites the action of the innermost node according to
            // method and upsert type.
            string action = this._oDataRules.RequestHttpMethod == HttpRequestMethod.Get ? "get" : "edit";

            var currentSegment = path.ElementAt(0);

            // Only the last segment decides whether this is a method call. Earlier segments of
            // such a path are interpreted by ProcessMethodRequest, not by the loop below.
            if (path.Last().SegmentType == SegmentType.Method)
            {
                return ProcessMethodRequest(body);
            }
            else
            {
                // The root Item comes from the first segment. An id is added only when that
                // segment carries a key.
                XmlElement itemNode = _amlDoc.CreateElement("Item");
                itemNode.SetAttribute("type", currentSegment.SegmentName);
                itemNode.SetAttribute("action", action);
                if (!string.IsNullOrEmpty(currentSegment.KeyValue)) itemNode.SetAttribute("id", currentSegment.KeyValue);
                _amlDoc.AppendChild(itemNode);

                XmlElement currNode = itemNode;
                // Tracks the item type that the current node represents. It is used for metadata
                // lookups of later property segments and is passed on to body processing.
                var lastItemTypeName = currentSegment.SegmentName;
                for (int i = 1; i < path.Count; i++)
                {
                    currentSegment = path.ElementAt(i);

                    // Reports the earlier simple property by name, using prevSegment and the item
                    // type that owns it.
                    if (lastSegmentIsSimpleProperty && currentSegment.SegmentType != SegmentType.SystemSegment)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Property  \"{0}\" of item type \"{1}\" is not Item property", prevSegment.SegmentName, lastItemTypeName));
                    }

                    switch (currentSegment.SegmentType)
                    {
                        case SegmentType.Property:
                            // Restricts the current item to the named property, so a request
                            // addressing one property asks only for that column.
                            currNode.SetAttribute("select", currentSegment.SegmentName);
                            // A non-empty related type means the property points to another item,
                            // and the path can continue into that item.
                            var relatedItemType = this._metadata.GetTypeOfRelatedItem(lastItemTypeName, currentSegment.SegmentName);
                            if (!string.IsNullOrEmpty(relatedItemType))
                            {
                                lastItemTypeName = relatedItemType;
                                // For PUT or DELETE ending in /$ref, the item-property segment
                                // just before $ref gets no nested element here.
                                // ProcessSystemSegment (PUT) or ApplyHttpMethodRules (DELETE) adds
                                // the property element instead. lastItemTypeName has already moved
                                // to the related type.
                                if (i == path.Count - 2 && (_oDataRules.RequestHttpMethod == HttpRequestMethod.Put || _oDataRules.RequestHttpMethod == HttpRequestMethod.Delete) && path.Last().SegmentName.Equals("$ref", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                XmlElement propElement = _amlDoc.CreateElement(currentSegment.SegmentName);
                                currNode.AppendChild(propElement);
                                currNode = propElement;
                                // The related item is created with the same action as the root.
                                // Its id is then removed, because under POST CreateItemElement
                                // generates one, and the nested item is reached through the
                                // property rather than by id.
                                itemNode = CreateItemElement(relatedItemType, action);
                                itemNode.RemoveAttribute("id");
                                currNode.AppendChild(itemNode);
                                currNode = itemNode;
                            }
                            else
                            {
                                // No element is added for a simple property, so currNode stays on
                                // the item that owns it. The flag then limits what may follow.
                                lastSegmentIsSimpleProperty = true;
                            }
                            break;
                        case SegmentType.ItemType:
                            // An ItemType segment after an item is treated as a relationship. It
                            // nests a Relationships element holding an Item of that type, with the
                            // segment's key as id when present.
                            XmlElement relationshipsNode = _amlDoc.CreateElement("Relationships");
                            currNode.AppendChild(relationshipsNode);
                            currNode = relationshipsNode;
                            itemNode = CreateItemElement(currentSegment.SegmentName, action, currentSegment.KeyValue);
                            currNode.AppendChild(itemNode);
                            currNode = itemNode;
                            lastItemTypeName = currentSegment.SegmentName;
                            break;
                        case SegmentType.SystemSegment:
                            // Passed by ref because $ref and $value under PUT add a property
                            // element and move the current node onto it, so the body is written
                            // there.
                            ProcessSystemSegment(currentSegment, ref currNode, lastSegmentIsSimpleProperty);
                            break;
                    }

                    // Remembered only to name the offending property in the error above.
                    prevSegment = currentSegment;
                }

                // A false result means DELETE on $ref or on a property, which is already fully
                // expressed as a delete or an is_null marker, so no body is read.
                if (ApplyHttpMethodRules(currNode, lastSegmentIsSimpleProperty))
                {
                    ProcessRequestBody(body, lastItemTypeName, lastSegmentIsSimpleProperty, currNode);
                }

                // Query options go to the innermost node after the body, so expand and select can
                // reuse elements the body created.
                ApplyQueryOptions(currNode, this._oDataRules.QueryOptions);
            }

            return _amlDoc;
        }

        /// <summary>
        /// Handles $count, $ref and $value segments. Any other system segment name changes nothing.
        /// For $ref and $value it reads the second-to-last path segment, which is the addressed
        /// property when the system segment is last.
        /// </summary>
        internal void ProcessSystemSegment(Segment currentSegment, ref XmlElement lastNode, bool lastSegmentIsSimpleProperty)
        {
            if (currentSegment.SegmentName.Equals("$count", StringComparison.OrdinalIgnoreCase))
            {
                // A count request is limited to page 1 with a page size of 1.
                lastNode.SetAttribute("pagesize", "1");
                lastNode.SetAttribute("page", "1");
            }
            else if (currentSegment.SegmentName.Equals("$ref", StringComparison.OrdinalIgnoreCase))
            {
                var refer = _oDataRules.ResourceSegments.ElementAt(_oDataRules.ResourceSegments.Count - 2);
                if (lastSegmentIsSimpleProperty)
                {
                    // A $ref after a simple property is reported as ItemNotFoundException, not as
                    // ArgumentException.
                    throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "The segment '$ref' in the request URI is not valid. The segment \"{0}\" refers to a primitive property.", refer.SegmentName));
                }
                else if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Put)
                {
                    // Under PUT, the referenced property gets its own element and becomes the
                    // current node. ProcessRequestBody then writes the referenced id into it.
                    XmlElement propElement = _amlDoc.CreateElement(refer.SegmentName);
                    lastNode.AppendChild(propElement);
                    lastNode = propElement;
                }
            }
            else if (currentSegment.SegmentName.Equals("$value", StringComparison.OrdinalIgnoreCase))
            {
                var property = _oDataRules.ResourceSegments.ElementAt(_oDataRules.ResourceSegments.Count - 2);
                if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Put)
                {
                    // PUT on $value is accepted only for simple properties. For other methods,
                    // $value adds nothing here.
                    if (!lastSegmentIsSimpleProperty)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The segment '$value' in the request URI is not valid. The segment \"{0}\" doesn't refers to a primitive property.", property.SegmentName));
                    }

                    XmlElement propElement = _amlDoc.CreateElement(property.SegmentName);
                    lastNode.AppendChild(propElement);
                    lastNode = propElement;
                    // Properties whose names start with xp- also get set="value" so the value
                    // itself is written. ProcessJSONNumberProperty and ProcessJSONStringProperty
                    // apply the same rule.
                    if (property.SegmentName.StartsWith("xp-", StringComparison.OrdinalIgnoreCase))
                        lastNode.SetAttribute("set", "value");
                }
            }
        }

        /// <summary>
        /// Builds an Item whose action is the last segment's name. For example, X('1')/M gives an
        /// Item with type X, id 1 and action M. With a body, the body is converted to XML and
        /// replaces the placeholder after taking its attributes. Without one, the placeholder
        /// stays. Uses the document Parse has just created.
        /// </summary>
        internal XmlDocument ProcessMethodRequest(string requestBody)
        {
            Segment firstSegment = _oDataRules.ResourceSegments.ElementAt(0);

            XmlElement itemNode = _amlDoc.CreateElement("Item");
            _amlDoc.AppendChild(itemNode);
            itemNode.SetAttribute("action", _oDataRules.ResourceSegments.Last().SegmentName);

            // When the first segment is itself the method, no type or id comes from the path.
            if (firstSegment.SegmentType != SegmentType.Method)
            {
                itemNode.SetAttribute("type", firstSegment.SegmentName);
                if (firstSegment.HasKey)
                {
                    itemNode.SetAttribute("id", firstSegment.KeyValue);
                }
            }

            if (!string.IsNullOrWhiteSpace(requestBody))
            {
                var methodNode = MethodBodyConverter.ToXML(requestBody);
                // Imports the converted element into the request document so that it can replace
                // the placeholder in that tree.
                methodNode = (XmlElement)this._amlDoc.ImportNode(methodNode, true);

                //This node MAY contain attributes that serve the role xml: Attributes, properties, or other information in the form of header fields or query parameters apply to the Item.
                foreach (XmlAttribute attribute in itemNode.Attributes)
                {
                    // SetAttribute overwrites, so the action, type and id taken from the path win
                    // over same-named attributes in the body. A type from the body survives only
                    // when the path gave none.
                    methodNode.SetAttribute(attribute.Name, attribute.Value);
                }
                if (!methodNode.HasAttribute("type")) // Method node could contain type attribute, in this case, we will not replace it.
                {
                    methodNode.SetAttribute("type", "Method");
                }
                // The converted node takes the placeholder's place as the document element.
                itemNode.ParentNode.ReplaceChild(methodNode, itemNode);
            }
            else if (!itemNode.HasAttribute("type")) // Method node could contain id, we will not replace it.
            {
                itemNode.SetAttribute("type", "Method");
            }

            return _amlDoc;
        }

        /// <summary>
        /// Writes query options onto one Item element and calls itself for every expanded
        /// relationship or item property, each with its own nested options. It ends with the paging
        /// rules, which may override the fetch and offset written from Top and Skip.
        /// </summary>
        internal void ApplyQueryOptions(XmlElement itemElement, IQueryOptions queryOptions)
        {
            if (queryOptions.Select.SelectProperties.Count != 0)
            {
                // The select string is written only when the options produce a non-empty
                // representation.
                string selectAttribute = queryOptions.Select.GetStringRepresentation();
                if (!string.IsNullOrEmpty(selectAttribute))
                    itemElement.SetAttribute("select", selectAttribute);
            }

            if (queryOptions.Expand.Count > 0)
            {
                // Relationship names of this item's type decide whether an expanded name becomes a
                // Relationships child or an item-property child.
                var relationsOfItemType = this._metadata.GetRelationshipsNamesForItemType(itemElement.GetAttribute("type"));

                IEnumerable<string> names;

                // A "*" key expands every item property and relationship that metadata lists for
                // the type, instead of just the explicitly named keys.
                if (queryOptions.Expand.Keys.Contains("*", StringComparer.OrdinalIgnoreCase))
                {
                    names = this._metadata.GetItemPropertiesAndRelationshipsNamesForItemType(itemElement.GetAttribute("type"));
                }
                else
                {
                    names = queryOptions.Expand.Keys;
                }

                // Names reached only through "*" have no options of their own, so they get this
                // shared set parsed from an empty collection.
                var emptyOption = (IQueryOptions)QueryOptions.Parse(new NameValueCollection());

                foreach (var propertyName in names)
                {
                    IQueryOptions option;
                    if (!queryOptions.Expand.TryGetValue(propertyName, out option))
                    {
                        option = emptyOption;
                    }

                    // Relationship names are matched case-sensitively here, while "*" itself was
                    // found case-insensitively.
                    if (relationsOfItemType.Contains(propertyName, StringComparer.Ordinal))
                    {
                        // Reuses a Relationships element that already exists, for example one
                        // created from the body, instead of adding a second one.
                        XmlElement relationshipsNode = itemElement["Relationships"];
                        if (relationshipsNode == null)
                        {
                            relationshipsNode = itemElement.OwnerDocument.CreateElement("Relationships");
                            itemElement.AppendChild(relationshipsNode);
                        }

                        XmlElement relationshipItemNode = itemElement.OwnerDocument.CreateElement("Item");
                        relationshipItemNode.SetAttribute("type", propertyName);
                        relationshipItemNode.SetAttribute("action", "get");
                        // Expanded relationship items are marked isCriteria="0".
                        relationshipItemNode.SetAttribute("isCriteria", "0");
                        relationshipsNode.AppendChild(relationshipItemNode);

                        this.ApplyQueryOptions(relationshipItemNode, option);
                    }
                    else
                    {
                        // A filter inside the expand of a single item property is rejected.
                        // Filters only apply to relationships.
                        if (option.Filter != null)
                            throw new ArgumentException("$filter is applicable for collections only");

                        var propertyName2 = propertyName;
                        // Names that are neither relationships nor item properties get no element
                        // at all and are skipped without an error.
                        var relatedType = this._metadata.GetTypeOfRelatedItem(itemElement.GetAttribute("type"), propertyName2);
                        if (!string.IsNullOrEmpty(relatedType))
                        {
                            var selectAttribute = itemElement.GetAttribute("select");
                            // Adds the expanded property to an existing select list so it is
                            // returned. For example, "a" with expand b becomes "a,b". Nothing is
                            // added when no select is present or all properties are already
                            // selected.
                            if (!string.IsNullOrEmpty(selectAttribute) && !queryOptions.Select.SelectAllProps)
                            {
                                itemElement.SetAttribute("select", string.Format(CultureInfo.InvariantCulture, "{0},{1}", selectAttribute, propertyName2));
                            }

                            // Reuses a property element that is already present and adds the
                            // expanded Item inside it.
                            var propertyNode = itemElement[propertyName2];
                            if (propertyNode == null)
                            {
                                propertyNode = itemElement.OwnerDocument.CreateElement(propertyName2);
                                itemElement.AppendChild(propertyNode);
                            }

                            XmlElement expandItemNode = itemElement.OwnerDocument.CreateElement("Item");
                            expandItemNode.SetAttribute("action", "get");
                            expandItemNode.SetAttribute("type", relatedType);
                            propertyNode.AppendChild(expandItemNode);

                            this.ApplyQueryOptions(expandItemNode, option);
                        }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(queryOptions.OrderBy))
            {
                itemElement.SetAttribute("orderBy", queryOptions.OrderBy);
            }

            // Negative Top or Skip values write nothing, while zero is written as given.
            if (queryOptions.Top >= 0)
            {
                itemElement.SetAttribute("fetch", queryOptions.Top.ToString(CultureInfo.InvariantCulture));
            }

            if (queryOptions.Skip >= 0)
            {
                itemElement.SetAttribute("offset", queryOptions.Skip.ToString(CultureInfo.InvariantCulture));
            }

            if (queryOptions.Filter != null)
            {
                // Filter conditions are appended as children of this Item. Passing it by ref lets
                // the recursion work on element references.
                ProcessFilterTree(ref itemElement, queryOptions.Filter);
            }

            if (!string.IsNullOrWhiteSpace(queryOptions.Language))
            {
                itemElement.SetAttribute("language", queryOptions.Language);
            }

            // Runs last, so a positive page size or offset it computes replaces the fetch and
            // offset written above.
            ApplyPagingRules(itemElement, queryOptions);
        }

        /// <summary>
        /// Computes fetch and offset from a skip token or from the maxpagesize preference. With a
        /// token of MaxPageSize 10 and Skip 20: Top 25 gives fetch 5, because 20+10 exceeds 25,
        /// while no Top gives fetch 11. Offset is 20 plus any $skip. With no token and maxpagesize
        /// 10: Top 5 gives fetch 5, while Top 10 or no Top gives fetch 11.
        /// </summary>
        internal void ApplyPagingRules(XmlElement itemElement, IQueryOptions queryOptions)
        {
            var size = 0;
            var offset = 0;

            if (queryOptions.SkipToken != null)
            {
                size = queryOptions.SkipToken.Value.MaxPageSize;

                if (queryOptions.Top > 0)
                {
                    // When the page would run past Top, fetch is cut to what is left of Top and
                    // gets no extra row.
                    if (queryOptions.SkipToken.Value.Skip + size > queryOptions.Top)
                    {
                        size = queryOptions.Top - queryOptions.SkipToken.Value.Skip;
                        //do not use extra size for requests with 'Top' option
                    }
                    else
                    {
                        // In the other token cases, fetch is one more than the page size.
                        size += 1;
                    }
                }
                else
                {
                    size += 1;
                }


                // An unset $skip (-1) adds nothing to the token's offset.
                offset = queryOptions.SkipToken.Value.Skip + (queryOptions.Skip != -1 ? queryOptions.Skip : 0);
            }
            else
            {
                // Without a token in these options, the preference supplies the page size. For
                // expanded items the request's top-level token, if any, supplies it instead,
                // because this reads the request's own options, not the nested ones.
                int maxpage = this._oDataRules.Preferences.Maxpagesize;
                if (_oDataRules.QueryOptions.SkipToken != null)
                {
                    maxpage = _oDataRules.QueryOptions.SkipToken.Value.MaxPageSize;
                }

                if (maxpage > 0)
                {
                    size = maxpage;
                    // Top caps the size only when it is smaller than the page. When Top equals or
                    // exceeds the page size, or is absent, one extra row is requested.
                    if (queryOptions.Top > 0 && size > queryOptions.Top)
                    {
                        size = queryOptions.Top;
                    }
                    else
                    {
                        size += 1;
                    }
                }
            }

            // Only positive results are written, so without a page size the fetch and offset from
            // Top and Skip stay.
            if (size > 0)
            {
                itemElement.SetAttribute("fetch", size.ToString(CultureInfo.InvariantCulture));
            }
            if (offset > 0)
            {
                itemElement.SetAttribute("offset", offset.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Turns a filter tree into AML under parentNode. An and or or node reuses the parent when
        /// it is already the matching AND or OR element, so "a and b and c" produces one AND
        /// holding three conditions. eq and ne, other binary operators, function calls and not each
        /// append their own elements. Bare property and constant nodes add nothing.
        /// </summary>
        public void ProcessFilterTree(ref XmlElement parentNode, IFilterTreeNode treeNode)
        {
            switch (treeNode.NodeType)
            {
                default:
                    return;
                case FilterTreeNodeType.BinaryOperator:
                    BinaryOperationNode binaryOperationNode = (BinaryOperationNode)treeNode;
                    XmlElement filterNode;
                    switch (binaryOperationNode.OperationType)
                    {
                        case (BinaryOperationType.and):
                            {
                                if (!parentNode.Name.Equals("AND", StringComparison.OrdinalIgnoreCase))
                                {
                                    filterNode = parentNode.OwnerDocument.CreateElement("AND");
                                    parentNode.AppendChild(filterNode);
                                }
                                else
                                {
                                    filterNode = parentNode;
                                }

                                ProcessFilterTree(ref filterNode, binaryOperationNode.Left);
                                ProcessFilterTree(ref filterNode, binaryOperationNode.Right);

                                return;
                            }

                        case (BinaryOperationType.or):
                            {
                                if (!parentNode.Name.Equals("OR", StringComparison.OrdinalIgnoreCase))
                                {
                                    filterNode = parentNode.OwnerDocument.CreateElement("OR");
                                    parentNode.AppendChild(filterNode);
                                }
                                else
                                {
                                    filterNode = parentNode;
                                }

                                ProcessFilterTree(ref filterNode, binaryOperationNode.Left);
                                ProcessFilterTree(ref filterNode, binaryOperationNode.Right);

                                return;
                            }

                        case (BinaryOperationType.eq):
                        case (BinaryOperationType.ne):
                            {
                                // Comparisons expect a property on the left and a constant on the
                                // right. Any other shape fails the cast.
                                PropertyNode propertyNode = (PropertyNode)binaryOperationNode.Left;
                                ConstantNode constantNode = (ConstantNode)binaryOperationNode.Right;

                                // With the flag set, a comparison on an item property puts the
                                // condition on the property element itself rather than on an empty
                                // nested Item.
                                var item = BuildPropertiesChain(propertyNode.PropertyName, parentNode, this._metadata, out filterNode, true);

                                var condition = "";
                                //Condition should be set as 'is null' or 'is not null' if Prop is compared with null.
                                if (binaryOperationNode.Right.FilterToken.Type == FilterTokenType.Null && binaryOperationNode.OperationType == BinaryOperationType.eq)
                                {
                                    condition = "is null";
                                }
                                else if (binaryOperationNode.Right.FilterToken.Type == FilterTokenType.Null && binaryOperationNode.OperationType == BinaryOperationType.ne)
                                {
                                    condition = "is not null";
                                }
                                else
                                {
                                    // For non-null comparisons, the condition is the operator
                                    // token's text and the constant becomes the element's text.
                                    condition = binaryOperationNode.FilterToken.Value;
                                    filterNode.InnerText = constantNode.Value;
                                }

                                filterNode.SetAttribute("condition", condition);
                                // The chain root is only now attached to the parent, with the
                                // condition already set deeper in the chain.
                                parentNode.AppendChild(item);

                                return;
                            }
                    }

                    {
                        // Binary operators other than and, or, eq and ne end up here. The
                        // condition is the operator enum member's name, and the constant is the
                        // text.
                        PropertyNode propertyNode = (PropertyNode)binaryOperationNode.Left;
                        ConstantNode constantNode = (ConstantNode)binaryOperationNode.Right;

                        var item = BuildPropertiesChain(propertyNode.PropertyName, parentNode, this._metadata, out filterNode, true);
                        filterNode.SetAttribute("condition", binaryOperationNode.OperationType.ToString());
                        filterNode.InnerText = constantNode.Value;
                        parentNode.AppendChild(item);

                        return;
                    }

                case (FilterTreeNodeType.FunctionCall):
                    {
                        ProcessFunctionCallFilterNode(treeNode, parentNode);
                        return;
                    }

                case (FilterTreeNodeType.UnaryOperator):
                    {
                        UnaryOperationNode unaryOperationNode = (UnaryOperationNode)treeNode;
                        // not wraps whatever its operand produces in a NOT element appended to the
                        // parent.
                        XmlElement notNode = parentNode.OwnerDocument.CreateElement("NOT");
                        parentNode.AppendChild(notNode);
                        ProcessFilterTree(ref notNode, unaryOperationNode.Expression);

                        return;
                    }

                case (FilterTreeNodeType.Property):
                case (FilterTreeNodeType.Constant):
                    {
                        return;
                    }
            }
        }
        /// <summary>
        /// Allowed argument counts per supported filter function. A name that is not listed makes
        /// the dictionary indexer throw KeyNotFoundException before any element is built.
        /// </summary>
        static readonly IDictionary<string, int[]> FunctionsArgumentsCount = new Dictionary<string, int[]>
        {
            {"is_defined", new[] {1, 2}},
            {"contains", new[] {2}},
            {"startswith", new[] {2}},
            {"endswith", new[] {2}},
            {"in", new[] {4}},
            {"isof_xclass", new [] {1}},
            {"isof_xclassordescendants", new [] {1}},
        };

        /// <summary>
        /// Builds the AML for one function call and appends it to parentNode. contains, startswith
        /// and endswith become like conditions with % wildcards, is_defined becomes "is defined",
        /// and in nests an Item with expand options. The isof_xclass pair builds a Relationships
        /// query against the xClass relationship of the nearest typed Item.
        /// </summary>
        private void ProcessFunctionCallFilterNode(IFilterTreeNode treeNode, XmlElement parentNode)
        {
            FunctionCallNode node = (FunctionCallNode)treeNode;

            if (!FunctionsArgumentsCount[node.Name].Contains(node.Arguments.Count))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid count of arguments for function \"{0}\"", node.Name));
            }

            XmlElement filterNode;
            XmlElement condition = null;

            if (node.Name.Equals("contains", StringComparison.Ordinal))
            {
                condition = BuildPropertiesChain(node.Arguments[0], parentNode, this._metadata, out filterNode);
                filterNode.SetAttribute("condition", "like");
                // For example, contains(name,'ab') gives a name element with condition like and
                // text %ab%.
                filterNode.InnerText = string.Format(CultureInfo.InvariantCulture, "%{0}%", node.Arguments[1]);
            }
            else if (node.Name.Equals("startswith", StringComparison.Ordinal))
            {
                condition = BuildPropertiesChain(node.Arguments[0], parentNode, this._metadata, out filterNode);
                filterNode.SetAttribute("condition", "like");
                filterNode.InnerText = string.Format(CultureInfo.InvariantCulture, "{0}%", node.Arguments[1]);
            }
            else if (node.Name.Equals("endswith", StringComparison.Ordinal))
            {
                condition = BuildPropertiesChain(node.Arguments[0], parentNode, this._metadata, out filterNode);
                filterNode.SetAttribute("condition", "like");
                filterNode.InnerText = string.Format(CultureInfo.InvariantCulture, "%{0}", node.Arguments[1]);
            }
            else if (node.Name.Equals("is_defined", StringComparison.Ordinal))
            {
                condition = BuildPropertiesChain(node.Arguments[0], parentNode, this._metadata, out filterNode);
                filterNode.SetAttribute("condition", "is defined");
                // The optional second argument of is_defined becomes the defined_as attribute.
                if (node.Arguments.Count > 1) filterNode.SetAttribute("defined_as", node.Arguments[1]);
            }
            else if (node.Name.Equals("in", StringComparison.Ordinal))
            {
                condition = BuildPropertiesChain(node.Arguments[0], parentNode, this._metadata, out filterNode);
                XmlElement inItem;
                // When the chain already ends in an Item (item property or relationship), in and
                // by go on that Item's parent and the Item becomes the target. Otherwise they go
                // on the property element, and a new get Item is created whose type is the second
                // argument from character index 6 on.
                if (filterNode.Name.Equals("Item", StringComparison.Ordinal))
                {
                    inItem = filterNode;
                    ((XmlElement)inItem.ParentNode).SetAttribute("condition", "in");
                    ((XmlElement)inItem.ParentNode).SetAttribute("by", node.Arguments[3]);
                }
                else
                {
                    filterNode.SetAttribute("condition", "in");
                    filterNode.SetAttribute("by", node.Arguments[3]);

                    string relatedType = node.Arguments[1].Substring(6);
                    inItem = parentNode.OwnerDocument.CreateElement("Item");
                    inItem.SetAttribute("action", "get");
                    inItem.SetAttribute("type", relatedType);
                    filterNode.AppendChild(inItem);
                }

                // The third argument is split and parsed as query options, which are applied to
                // the inner Item through the same path as expand options.
                var expandCondition = QueryOptions.SplitExpandCondition(node.Arguments[2]);
                var expandOptions = (IQueryOptions)QueryOptions.Parse(expandCondition);
                this.ApplyQueryOptions(inItem, expandOptions);
            }
            else if (node.Name.Equals("isof_xclass", StringComparison.Ordinal) || node.Name.Equals("isof_xclassordescendants", StringComparison.Ordinal))
            {
                // Walks up from the parent to the nearest Item, whose type gives the relationship
                // name "{type}_xClass". A missing Item or an empty type is an error.
                var parentItemNode = parentNode;
                // find any parent with type specified
                while (parentItemNode != null && !parentItemNode.LocalName.Equals("Item", StringComparison.Ordinal))
                {
                    parentItemNode = parentItemNode.ParentNode as XmlElement;
                }

                if (parentItemNode == null || string.IsNullOrEmpty(parentItemNode.GetAttribute("type")))
                {
                    throw new ArgumentException("Can not get type of relationship to xClass");
                }

                var relationshipName = string.Format(CultureInfo.InvariantCulture, "{0}_xClass", parentItemNode.GetAttribute("type"));
                var relationshipsNode = parentNode.OwnerDocument.CreateElement("Relationships");
                var relationshipItemNode = parentNode.OwnerDocument.CreateElement("Item");
                relationshipItemNode.SetAttribute("type", relationshipName);
                relationshipItemNode.SetAttribute("action", "get");
                relationshipsNode.AppendChild(relationshipItemNode);
                var relatedItemNode = parentNode.OwnerDocument.CreateElement("related_id");
                relationshipItemNode.AppendChild(relatedItemNode);
                var relatedItemfilterNode = parentNode.OwnerDocument.CreateElement("Item");
                relatedItemfilterNode.SetAttribute("type", "xClass");
                // isof_xclass queries xClass with a plain get. isof_xclassordescendants uses
                // getxClassAndAllDescendants so subclasses also match.
                relatedItemfilterNode.SetAttribute("action", node.Name.Equals("isof_xclass", StringComparison.Ordinal) ? "get" : "getxClassAndAllDescendants");
                relatedItemNode.AppendChild(relatedItemfilterNode);
                // An argument of exactly 32 hex digits is used as the xClass id. Any other text is
                // matched against the name.
                if (innovatorIdRegexp.IsMatch(node.Arguments[0]))
                {
                    relatedItemfilterNode.SetAttribute("id", node.Arguments[0]);
                }
                else
                {
                    var nameNode = relatedItemfilterNode.OwnerDocument.CreateElement("name");
                    relatedItemfilterNode.AppendChild(nameNode);
                    nameNode.InnerText = node.Arguments[0];
                }

                condition = relationshipsNode;
            }

            // Only a built condition is attached. The dictionary check above already rejects
            // unknown names.
            if (condition != null)
            {
                parentNode.AppendChild(condition);
            }
        }

        /// <summary>
        /// Splits a filter path on '/' and strips brackets from each step. Relationships become
        /// Relationships/Item, item properties become prop/Item, and simple properties become plain
        /// elements. Returns the root without attaching it. The out parameter is the innermost
        /// element. For p/q, with p an item property of type T and q simple, the result is p &gt;
        /// Item type T &gt; q, and the out parameter is q.
        /// </summary>
        internal static XmlElement BuildPropertiesChain(string propertiesPath, XmlElement parentItem, IODataMetadata metadata, out XmlElement propertyElement, bool doNotIncludeLastItemNode = false)
        {
            // Find 'Item' node to build relative path.
            while (parentItem != null && parentItem.Name != "Item")
            {
                // Filter nodes may sit inside AND, OR or NOT, so the nearest Item ancestor
                // supplies the starting type.
                parentItem = parentItem.ParentNode as XmlElement;
            }
            if (parentItem == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid filter expression near '{0}'", propertiesPath));
            }

            string currItem = parentItem.GetAttribute("type");

            string[] properties = propertiesPath.Split('/');
            XmlElement rootNode;

            var propertyName = properties[0].Replace("[", string.Empty).Replace("]", string.Empty);
            if (metadata.GetRelationshipsNamesForItemType(currItem).Contains(propertyName))
            {
                // This is a relationship item.
                rootNode = parentItem.OwnerDocument.CreateElement("Relationships");
                propertyElement = parentItem.OwnerDocument.CreateElement("Item");
                propertyElement.SetAttribute("type", propertyName);
                propertyElement.SetAttribute("action", "get");
                rootNode.AppendChild(propertyElement);
                currItem = propertyName;
            }
            //Property of onetoone or onetomany type
            else if (!string.IsNullOrEmpty(currItem = metadata.GetTypeOfRelatedItem(currItem, propertyName)))
            {
                rootNode = parentItem.OwnerDocument.CreateElement(propertyName);
                propertyElement = parentItem.OwnerDocument.CreateElement("Item");
                propertyElement.SetAttribute("type", currItem);
                propertyElement.SetAttribute("action", "get");
                rootNode.AppendChild(propertyElement);
            }
            else
            {
                // For a simple property, the root and the out element are the same element.
                propertyElement = rootNode = parentItem.OwnerDocument.CreateElement(propertyName);
            }

            //type could be empty if parent node is simple property
            var previousPropertyName = propertyName;

            //replacing '['&']' related to addressing element of array, as relations are independent and order in filter
            //could be other that in qery options we need to use first relation item
            for (int i = 1; i < properties.Length; i++)
            {
                // A path cannot continue past a simple property.
                if (string.IsNullOrEmpty(currItem))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid filter expression. Element '{0}' in '{1}' expression is simple property", previousPropertyName, propertiesPath));
                }

                propertyName = properties[i].Replace("[", string.Empty).Replace("]", string.Empty);

                XmlElement propNode;
                if (metadata.GetRelationshipsNamesForItemType(currItem).Contains(propertyName))
                {
                    // This is a relationship item.
                    XmlElement propertyRootNode = parentItem.OwnerDocument.CreateElement("Relationships");
                    propNode = parentItem.OwnerDocument.CreateElement("Item");
                    propNode.SetAttribute("type", propertyName);
                    propNode.SetAttribute("action", "get");
                    propertyRootNode.AppendChild(propNode);
                    propertyElement.AppendChild(propertyRootNode);
                    propertyElement = propNode;
                    currItem = propertyName;
                }
                else
                {
                    XmlElement propertyRootNode;
                    //Property of onetoone or onetomany type
                    if (!string.IsNullOrEmpty(currItem = metadata.GetTypeOfRelatedItem(currItem, propertyName)))
                    {
                        propertyRootNode = parentItem.OwnerDocument.CreateElement(propertyName);
                        propNode = propertyRootNode.AppendChild(parentItem.OwnerDocument.CreateElement("Item")) as XmlElement;
                        propNode.SetAttribute("type", currItem);
                        propNode.SetAttribute("action", "get");
                        propertyElement.AppendChild(propertyRootNode);
                        propertyElement = propNode;
                    }
                    else
                    {
                        propertyRootNode = parentItem.OwnerDocument.CreateElement(propertyName);
                        // A simple step is appended and becomes the new innermost element. Its
                        // type stays empty, so it must be the last step.
                        propertyElement = propertyElement.AppendChild(propertyRootNode) as XmlElement;
                    }
                }

                previousPropertyName = propertyName;
            }

            // Drops a trailing empty Item so the condition lands on the property element, or on
            // Relationships when the last step was a relationship.
            if (doNotIncludeLastItemNode && string.Equals(propertyElement.Name, "Item", StringComparison.Ordinal))
            {
                propertyElement = (XmlElement)propertyElement.ParentNode;
                propertyElement.RemoveChild(propertyElement["Item"]);
            }

            return rootNode;
        }

        /// <summary>
        /// Sets the action of the innermost node. The checks run in order: upsert InsertOrUpdate
        /// gives merge, UpdateOnly gives edit, POST or InsertOnly gives add, PATCH gives edit, and
        /// DELETE is handled below. GET and PUT without an upsert keep the action from Parse.
        /// Returns false only for DELETE on $ref or on a property, meaning no body processing.
        /// </summary>
        internal bool ApplyHttpMethodRules(XmlElement lastNode, bool lastSegmentIsSimpleProperty)
        {
            if (this._oDataRules.UpsertRequestType == UpsertType.InsertOrUpdate)
            {
                lastNode.SetAttribute("action", "merge");
            }
            else if (this._oDataRules.UpsertRequestType == UpsertType.UpdateOnly)
            {
                lastNode.SetAttribute("action", "edit");
            }
            else if (this._oDataRules.RequestHttpMethod == HttpRequestMethod.Post || this._oDataRules.UpsertRequestType == UpsertType.InsertOnly)
            {
                lastNode.SetAttribute("action", "add");
            }
            else if (this._oDataRules.RequestHttpMethod == HttpRequestMethod.Patch)
            {
                lastNode.SetAttribute("action", "edit");
            }
            else if (this._oDataRules.RequestHttpMethod == HttpRequestMethod.Delete)
            {
                if (this._oDataRules.ResourceSegments.Last().SegmentName.Equals("$ref", StringComparison.OrdinalIgnoreCase))
                {
                    var prevSegment = this._oDataRules.ResourceSegments.ElementAt(this._oDataRules.ResourceSegments.Count - 2);

                    // $id must accompany DELETE of a relationship reference and must be absent
                    // when the reference is an item property.
                    if (prevSegment.SegmentType == SegmentType.Property && this._oDataRules.QueryOptions.ID != null)
                        throw new ArgumentException("$ID query options is not applicable in this case");
                    if (prevSegment.SegmentType == SegmentType.ItemType && this._oDataRules.QueryOptions.ID == null)
                        throw new ArgumentException("$ID query option must be specified in this case");

                    if (prevSegment.SegmentType == SegmentType.ItemType)
                    {
                        // Removing a relationship reference deletes the relationship Item whose id
                        // comes from $id.
                        lastNode.SetAttribute("action", "delete");
                        lastNode.SetAttribute("id", this._oDataRules.QueryOptions.ID.KeyValue);
                    }
                    else
                    {
                        // Removing an item-property reference keeps the item's action from Parse
                        // (edit) and adds the property with is_null="1". Reassigning lastNode here
                        // affects only this method.
                        XmlElement node = _amlDoc.CreateElement(prevSegment.SegmentName);
                        lastNode.AppendChild(node);
                        lastNode = node;
                        lastNode.SetAttribute("is_null", "1");
                    }

                    return false;
                }
                else if (this._oDataRules.ResourceSegments.Last().SegmentType == SegmentType.Property)
                {
                    // DELETE on a simple property nulls it the same way. DELETE on an item
                    // property without $ref is rejected.
                    if (lastSegmentIsSimpleProperty)
                    {
                        XmlElement node = _amlDoc.CreateElement(this._oDataRules.ResourceSegments.Last().SegmentName);
                        node.SetAttribute("is_null", "1");
                        lastNode.AppendChild(node);
                    }
                    else
                    {
                        throw new ArgumentException("DELETE request cannot be apply to this resource");
                    }

                    return false;
                }

                // Any other DELETE target is deleted as a whole.
                lastNode.SetAttribute("action", "delete");
            }

            return true;
        }

        internal void ProcessRequestBody(string requestBody, string lastItemtypeName, bool lastSegmentIsSimpleProperty, XmlElement lastNode)
        {
            if (!string.IsNullOrEmpty(requestBody))
            {
                if (this._oDataRules.RequestHttpMethod == HttpRequestMethod.Put && this._oDataRules.ResourceSegments.Last().SegmentName.Equals("$value", StringComparison.OrdinalIgnoreCase))
                {
                    lastNode.InnerText = requestBody;
                    return;
                }

                // Date parsing is turned off so that date-like strings reach the AML unchanged as
                // text.
                JObject jsonObject = JsonConvert.DeserializeObject<JObject>(requestBody, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

                if (this._oDataRules.RequestHttpMethod == HttpRequestMethod.Put && this._oDataRules.ResourceSegments.Last().SegmentName.Equals("$ref", StringComparison.OrdinalIgnoreCase))
                {
                    var reference = jsonObject["@odata.id"];

                    if (reference == null)
                    {
                        throw new ArgumentException("Incorrect reference in request payload");
                    }

                    // Only the last path part of the reference is matched. For example,
                    // ".../T('abc')" yields abc from the regex's last group.
                    var parts = reference.ToString().Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    var match = itemIdRegexp.Match(parts.Last());

                    if (!match.Success)
                    {
                        throw new ArgumentException("Incorrect reference in request payload");
                    }

                    lastNode.InnerText = match.Groups[match.Groups.Count - 1].Value;
                    if (jsonObject.ContainsKey("@aras.action"))
                    {
                        // An @aras.action in a $ref payload changes the action of the item that
                        // owns the property, and only when the PUT mapping allows it.
                        var parent = (XmlElement)lastNode.ParentNode;
                        var actionFromBody = jsonObject["@aras.action"].ToString();
                        parent.SetAttribute("action", GetItemAction(actionFromBody, parent, this._oDataRules));
                    }

                    return;
                }
                else if (this._oDataRules.RequestHttpMethod == HttpRequestMethod.Put & lastSegmentIsSimpleProperty)
                {
                    // A single-property PUT expects an object of the form { "value": ... }. The
                    // value is written under the property name taken from the path.
                    var prop = jsonObject["value"];
                    if (prop == null)
                    {
                        throw new ArgumentException("Incorrect format of single property payload");
                    }

                    ProcessJSONObjectProperty(this._oDataRules.ResourceSegments.Last().SegmentName, prop, lastItemtypeName, lastNode);

                    if (jsonObject.ContainsKey("@aras.action"))
                    {
                        var actionFromBody = jsonObject["@aras.action"].ToString();
                        lastNode.SetAttribute("action", GetItemAction(actionFromBody, lastNode, this._oDataRules));
                    }

                    return;
                }
                else
                {
                    ProcessJSONObject(jsonObject, lastItemtypeName, lastNode);
                }
            }
        }

        internal static IDictionary<HttpRequestMethod, string[]> ItemActionsMapping { get; } = new Dictionary<HttpRequestMethod, string[]>
        {
            { HttpRequestMethod.Get, new string[0]},
            { HttpRequestMethod.Post, new[] {"create"}},
            { HttpRequestMethod.Patch, new[] {"merge", "update", "lock", "unlock", "edit"}},
            { HttpRequestMethod.Put, new[] {"update"}},
            { HttpRequestMethod.Delete, new[] {"purge"}}
        };

        internal static void ProcessJSONBooleanProperty(string propName, bool propValue, XmlElement currNode)
        {
            string value = propValue ? "1" : "0";
            //  For Workflow Tasks that are already finished do not allow user change complete explicitly.
            //  For other task types allow.
            if (propName.EndsWith("@aras.explicit", StringComparison.Ordinal))
            {
                var name = propName.Substring(0, propName.IndexOf("@", StringComparison.Ordinal));
                var node = currNode[name] ?? (XmlElement)currNode.AppendChild(currNode.OwnerDocument.CreateElement(name));
                node.SetAttribute("set", string.IsNullOrEmpty(node.GetAttribute("set")) ? "explicit" : node.GetAttribute("set") + "|explicit");
                node.SetAttribute("explicit", value);
            }
            else
            {
                XmlElement prop = currNode.OwnerDocument.CreateElement(propName);
                prop.InnerText = value;
                currNode.AppendChild(prop);
            }
        }

        internal static void ProcessJSONNumberProperty(string propName, object propValue, XmlElement currNode)
        {
            var propertyNode = currNode[propName] ?? currNode.OwnerDocument.CreateElement(propName);
            // Formats with invariant culture so decimals always use a dot. AppendChild on an
            // element already present moves it to the end instead of duplicating it.
            propertyNode.InnerText = string.Format(NumberFormatInfo.InvariantInfo, "{0}", propValue);
            if (propName.StartsWith("xp-", StringComparison.OrdinalIgnoreCase))
                propertyNode.SetAttribute("set", string.IsNullOrEmpty(propertyNode.GetAttribute("set"))? "value" : (propertyNode.GetAttribute("set") + "|value"));
            currNode.AppendChild(propertyNode);
        }

        internal void ProcessJSONStringProperty(string propName, string propValue, XmlElement currNode)
        {
            if (propName.EndsWith("@odata.bind", StringComparison.Ordinal))
            {
                var name = propName.Substring(0, propName.IndexOf("@", StringComparison.Ordinal));
                // For example, "T('abc')" yields abc as the content of the element named before
                // '@'.
                var match = itemIdRegexp.Match(propValue);
                XmlElement node = currNode.OwnerDocument.CreateElement(name);
                node.InnerText = match.Groups[1].Value;
                currNode.AppendChild(node);
            }
            else if (propName.Equals("@aras.action", StringComparison.Ordinal))
            {
                currNode.SetAttribute("action", GetItemAction(propValue, currNode, this._oDataRules));
            }
            else if (propName.Equals("id", StringComparison.Ordinal))
            {
                currNode.SetAttribute("id", propValue);
            }
            else if (propName.IndexOf("@aras.lang.", StringComparison.Ordinal) > 0)
            {
                int i = propName.IndexOf("@aras.lang.", StringComparison.Ordinal);
                string propValueName = propName.Substring(0, i);
                string propValueLang = propName.Substring(i + "@aras.lang.".Length);

                if (string.IsNullOrWhiteSpace(propValueLang))
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid laguage code '{0}' of '{1}' property", propValueLang, propValueName));

                // The localized value goes into an element with the i18n prefix in its own
                // namespace, tagged with xml:lang, beside any plain value of the same property.
                XmlElement prop = currNode.OwnerDocument.CreateElement("i18n", propValueName, "http://www.vendor.example/I18N");
                prop.InnerText = propValue;
                prop.SetAttribute("xml:lang", propValueLang);
                currNode.AppendChild(prop);
            }
            else if (propName.EndsWith("@aras.permission_id", StringComparison.Ordinal))
            {
                var name = propName.Substring(0, propName.IndexOf("@", StringComparison.Ordinal));
                // Like the explicit handling, this reuses or creates the base property element and
                // adds permission_id to its '|'-separated set list.
                var node = currNode[name] ?? (XmlElement)currNode.AppendChild(currNode.OwnerDocument.CreateElement(name));
                node.SetAttribute("set", string.IsNullOrEmpty(node.GetAttribute("set")) ? "permission_id" : node.GetAttribute("set") + "|permission_id");
                node.SetAttribute("permission_id", propValue);
            }
            else if (propName.IndexOf("@", StringComparison.OrdinalIgnoreCase) == -1)
            {
                // An existing element with the same name is overwritten rather than duplicated.
                XmlElement node = currNode[propName] ?? (XmlElement)currNode.AppendChild(currNode.OwnerDocument.CreateElement(propName));
                node.InnerText = propValue;
                currNode.AppendChild(node);
                if (propName.StartsWith("xp-", StringComparison.OrdinalIgnoreCase))
                    node.SetAttribute("set", string.IsNullOrEmpty(node.GetAttribute("set")) ? "value" : (node.GetAttribute("set") + "|value"));
            }
        }

        /// <summary>
        /// Each array element must be a JSON object. Each becomes an add Item of type propName
        /// under the given Relationships element and is filled recursively.
        /// </summary>
        internal void ProcessJSONArrayProperty(JArray propertyValue, string propName, XmlElement relationshipsNode)
        {
            for (int i = 0; i < propertyValue.Count; i++)
            {
                JObject obj = (JObject)propertyValue[i];
                XmlElement itemNode = CreateItemElement(propName, "add", null, relationshipsNode.OwnerDocument);
                relationshipsNode.AppendChild(itemNode);
                this.ProcessJSONObject(obj, propName, itemNode);
            }
        }

        /// <summary>
        /// Dispatches on the JSON token kind. null becomes is_null="1". Numbers, booleans and other
        /// scalars go to the typed writers. Arrays become relationship items. A nested object
        /// becomes an inline add Item of the property's related type, except under PATCH, where it
        /// is rejected.
        /// </summary>
        internal void ProcessJSONObjectProperty(string propName, JToken propValue, string itemtype, XmlElement currNode)
        {
            JValue value = propValue as JValue;
            if (value != null)
            {
                if (value.Value == null)
                {
                    XmlElement prop = currNode.OwnerDocument.CreateElement(propName);
                    prop.SetAttribute("is_null", "1");
                    currNode.AppendChild(prop);
                }
                else
                {
                    if (IsObjectIsNumber(value.Value))
                    {
                        ProcessJSONNumberProperty(propName, value.Value, currNode);
                    }
                    else
                    {
                        var objValue = value.Value;
                        if (objValue is bool b)
                        {
                            ProcessJSONBooleanProperty(propName, b, currNode);
                        }
                        else
                        {
                            ProcessJSONStringProperty(propName, value.Value.ToString(), currNode);
                        }
                    }
                }
            }
            else
            {
                JArray array = propValue as JArray;
                if (array != null)
                {
                    XmlElement relationshipsNode;
                    // All arrays on one item share a single Relationships element.
                    relationshipsNode = currNode["Relationships"];
                    if (relationshipsNode == null)
                    {
                        relationshipsNode = currNode.OwnerDocument.CreateElement("Relationships");
                        currNode.AppendChild(relationshipsNode);
                    }

                    ProcessJSONArrayProperty(array, propName, relationshipsNode);
                }
                else
                {
                    if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Patch)
                        throw new ArgumentException("The entity in request payload MUST NOT contain related entities as inline content");

                    // The related type comes from metadata for the owning type, and the nested
                    // object is mapped recursively with that type.
                    var relatedItemType = this._metadata.GetTypeOfRelatedItem(itemtype, propName);

                    XmlElement relationshipNode = currNode.OwnerDocument.CreateElement(propName);
                    currNode.AppendChild(relationshipNode);

                    XmlElement itemNode = CreateItemElement(relatedItemType, "add", null, currNode.OwnerDocument);
                    relationshipNode.AppendChild(itemNode);
                    this.ProcessJSONObject((JObject)propValue, relatedItemType, itemNode);
                }
            }
        }

        /// <summary>
        /// True for the CLR integral and floating-point types that count as numbers here. Other
        /// scalar values are written as strings.
        /// </summary>
        internal static bool IsObjectIsNumber(object value)
        {
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        /// <summary>
        /// Maps every member of the object, in order, onto currNode with the owning item type used
        /// for related-type lookups.
        /// </summary>
        internal void ProcessJSONObject(JObject obj, string itemtype, XmlElement currNode)
        {
            foreach (KeyValuePair<string, JToken> prop in obj)
            {
                string propName = prop.Key;
                JToken propValue = prop.Value;
                ProcessJSONObjectProperty(propName, propValue, itemtype, currNode);
            }
        }

        /// <summary>
        /// Builds the Item in the request document, with action get and no id by default.
        /// </summary>
        private XmlElement CreateItemElement(string itemType, string action = "get", string id = "")
        {
            return CreateItemElement(itemType, action, id, _amlDoc);
        }

        private XmlElement CreateItemElement(string itemType, string action, string id, XmlDocument parentDocument)
        {
            XmlElement itemNode = parentDocument.CreateElement("Item");
            itemNode.SetAttribute("type", itemType);
            itemNode.SetAttribute("action", action);
            // POST items without an id get a fresh one from the GUID module, so items created in
            // one request can carry their id.
            if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Post && string.IsNullOrEmpty(id))
            {
                id = _guidModule.NewId();
            }
            if (!string.IsNullOrEmpty(id))
            {
                itemNode.SetAttribute("id", id);
            }
            return itemNode;
        }

        /// <summary>
        /// Keeps the body's action only when the current method allows it, and otherwise keeps the
        /// node's current action. For example, "lock" is taken under PATCH but ignored under PUT.
        /// </summary>
        internal static string GetItemAction(string actionFromBody, XmlElement itemNode, IODataRules oDataRules)
        {
            return ItemActionsMapping[oDataRules.RequestHttpMethod].Contains(actionFromBody, StringComparer.OrdinalIgnoreCase)
                    ? actionFromBody
                    : itemNode.GetAttribute("action");
        }

        /// <summary>
        /// The greedy leading pattern makes the group capture the text inside the last ('...') pair
        /// of the input.
        /// </summary>
        internal static Regex itemIdRegexp = new Regex(".*\\('(.*)'\\)");
        /// <summary>
        /// Matches strings of exactly 32 hexadecimal characters.
        /// </summary>
        internal static Regex innovatorIdRegexp = new Regex("^[a-fA-F0-9]{32}$");
    }
}
