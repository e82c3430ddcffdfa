/*
 * Translates an AML query element into a CAML <Where> document, turning each AML property
 * condition into a CAML comparison on the SharePoint field named in a library definition.
 * FromAmlToCaml seeds an empty Where element and hands it to ProcessChildren. ProcessChildren
 * walks the AML tree recursively, opening And/Or wrappers for logical elements and for implied
 * conjunctions, and passes leaf nodes to AddCondition. AddCondition picks a handler by condition
 * name, and each handler ends in InsertOperAndValue, which looks up the field's SharePoint name
 * and type in the definition kept since construction. Negated leaves first go through
 * NegateCondition, which swaps the condition for its opposite before the same dispatch.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml;
using Aras.Net;

namespace Aras.Tools
{
    public class QueryConverter
    {
        /// <summary>
        /// Either wildcard character is accepted in like values, and the two are treated alike at
        /// the start or end of a value.
        /// </summary>
        private const string WILD_CARD_AST = "*";
        private const string WILD_CARD_PER = "%";
        /// <summary>
        /// Copy of the library definition that AddCondition searches for Item elements of type
        /// SPField; it is loaded only when the constructor got a non-null element, otherwise every
        /// field lookup finds nothing.
        /// </summary>
        private readonly XmlDocument _amlDocumentLibraryDefinition;
        /// <summary>
        /// Kind of grouping the current AML node stands for; None marks the top level, where an And
        /// is implied when several conditions are present.
        /// </summary>
        private enum LogicalElemenet { None = 0, And = 1, Or = 2, Not = 3 };

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode")]
        public QueryConverter(XmlElement amlDocLibDef)
        {
            _amlDocumentLibraryDefinition = XmlHelper.CreateXmlDocument();
            if (amlDocLibDef != null)
            {
                // The definition is copied through its OuterXml into a separate document, so later
                // changes to the caller's element do not reach this converter.
                XmlHelper.LoadXml(_amlDocumentLibraryDefinition, amlDocLibDef.OuterXml);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode")]
        public XmlDocument FromAmlToCaml(XmlElement amlQuery)
        {
            // A null or childless query has nothing to convert, so the caller gets null rather
            // than an empty Where.
            if (amlQuery == null || amlQuery.ChildNodes.Count == 0)
            {
                return null;
            }

            var result = XmlHelper.CreateXmlDocument();
            XmlHelper.LoadXml(result, "<Where/>");
            var camlCurrentNode = result.SelectSingleNode("//Where");
            // The top-level call passes None so ProcessChildren decides whether an implied And is
            // needed; that call may remove a locked_by_id child from amlQuery itself, so the
            // caller's element is changed.
            ProcessChildren(amlQuery, camlCurrentNode, LogicalElemenet.None);
            // Null also comes back when no condition was emitted, e.g. a query whose only child is
            // locked_by_id, or a like whose value is a bare '*'.
            return result.DocumentElement.HasChildNodes ? result : null;
        }

        /// <summary>
        /// Appends the CAML for every child of amlCurrentNode under camlCurrentNode, first wrapping
        /// them in And or Or when currentLogicalElemenet says so; nested logical children recurse
        /// with the wrapper as their parent, so the CAML nesting mirrors the AML nesting.
        /// </summary>
        private void ProcessChildren(XmlNode amlCurrentNode, XmlNode camlCurrentNode, LogicalElemenet currentLogicalElemenet)
        {
            if (currentLogicalElemenet == LogicalElemenet.None)
            {
                // hack for 'item[@type='item' and locked_by_id='abc'] query, which caused AND element in caml
                XmlNode nodeToRemove = null;
                // Only the first locked_by_id child is found; it is removed after the loop, since
                // removing it inside the foreach would alter the node list being enumerated.
                foreach (XmlNode amlChildNode in amlCurrentNode.ChildNodes)
                {
                    if (amlChildNode.Name != "locked_by_id")
                    {
                        continue;
                    }

                    nodeToRemove = amlChildNode;
                    break;
                }

                if (nodeToRemove != null)
                {
                    amlCurrentNode.RemoveChild(nodeToRemove);
                }

                // Two or more remaining top-level conditions are joined by an implied And, e.g.
                // <a>1</a><b>2</b> becomes And(Eq a 1, Eq b 2); a single condition stays
                // unwrapped.
                if (amlCurrentNode.ChildNodes.Count > 1)
                {
                    currentLogicalElemenet = LogicalElemenet.And;
                }
            }

            // For And and Or the new wrapper becomes the parent of all children; None and Not keep
            // the given parent, Not because its one negated condition is added directly.
            switch (currentLogicalElemenet)
            {
                case LogicalElemenet.And:
                    camlCurrentNode = AddChildElement(camlCurrentNode, "And");
                    break;
                case LogicalElemenet.Or:
                    camlCurrentNode = AddChildElement(camlCurrentNode, "Or");
                    break;
            }

            if (currentLogicalElemenet == LogicalElemenet.Not)
            {
                if (amlCurrentNode.ChildNodes.Count > 1)
                {
                    throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Only one child is allowed inside <not> - {0}", amlCurrentNode.OuterXml));
                }

                // An empty not block makes ChildNodes[0] null and fails inside FindLogical.
                if (FindLogical(amlCurrentNode.ChildNodes[0]) != LogicalElemenet.None)
                {
                    throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Only a single property is allowed inside <not> - {0}", amlCurrentNode.OuterXml));
                }

                NegateCondition(amlCurrentNode.ChildNodes[0], camlCurrentNode);
            }
            else
            {
                // Children are handled in document order, so the CAML operands keep the AML order.
                foreach (var amlChildNode in amlCurrentNode.ChildNodes)
                {
                    var logicalValue = FindLogical((XmlNode)amlChildNode);
                    if (logicalValue == LogicalElemenet.None)
                    {
                        AddCondition((XmlNode)amlChildNode, camlCurrentNode);
                    }
                    else
                    {
                        ProcessChildren((XmlNode)amlChildNode, camlCurrentNode, logicalValue);
                    }
                }
            }
        }

        /// <summary>
        /// Matches the local name case-insensitively, so &lt;OR&gt;, &lt;or&gt; and a prefixed
        /// &lt;x:or&gt; all count; any other name is a property condition.
        /// </summary>
        private static LogicalElemenet FindLogical(XmlNode amlNode)
        {
            var currentLogicalElemenet = LogicalElemenet.None;
            switch (amlNode.LocalName.ToUpperInvariant())
            {
                case "OR":
                    currentLogicalElemenet = LogicalElemenet.Or;
                    break;
                case "NOT":
                    currentLogicalElemenet = LogicalElemenet.Not;
                    break;
                case "AND":
                    currentLogicalElemenet = LogicalElemenet.And;
                    break;
            }

            return currentLogicalElemenet;
        }

        private static XmlNode AddChildElement(XmlNode pnode, string elementName)
        {
            // The element is created in the parent's own document and returned so callers can keep
            // nesting under it.
            return pnode.AppendChild(pnode.OwnerDocument.CreateElement(elementName));
        }

        /// <summary>
        /// Maps the child's condition to its logical opposite and converts that, e.g.
        /// condition='ge' becomes 'lt', so not(x ge 5) yields Lt x 5; 'in' becomes 'not in', which
        /// ProcessNotInCondition turns into an And of Neq, and a missing condition means equality
        /// and becomes 'ne'.
        /// </summary>
        private void NegateCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode)
        {
            var condition = amlCurrentNode.Attributes["condition"];
            // Upper-casing here lets the case labels match however the AML spelled the condition.
            var amlCondition = condition == null ? "_NONE_" : condition.Value.ToUpperInvariant();
            switch (amlCondition)
            {
                case "_NONE_":
                case "EQ":
                    amlCondition = "ne";
                    break;
                case "NE":
                    amlCondition = "eq";
                    break;
                case "GE":
                    amlCondition = "lt";
                    break;
                case "GT":
                    amlCondition = "le";
                    break;
                case "LE":
                    amlCondition = "gt";
                    break;
                case "LT":
                    amlCondition = "ge";
                    break;
                case "LIKE":
                    amlCondition = "not like";
                    break;
                case "NOT LIKE":
                    amlCondition = "like";
                    break;
                case "BETWEEN":
                    amlCondition = "not between";
                    break;
                case "IN":
                    amlCondition = "not in";
                    break;
                case "NOT BETWEEN":
                    amlCondition = "between";
                    break;
                case "NOT IN":
                    amlCondition = "in";
                    break;
                // "not like" cannot be expressed in CAML, so a negated like is rejected, and a
                // negated "is not null" throws when checked as "is null".
                case "IS":
                    amlCondition = "is not";
                    break;
                case "IS NULL":
                    amlCondition = "is not null";
                    break;
                case "IS NOT":
                    amlCondition = "is";
                    break;
                case "IS NOT NULL":
                    amlCondition = "is null";
                    break;
            }

            // Conditions not listed above pass through
            // unchanged.
            AddCondition(amlCurrentNode, camlCurrentNode, amlCondition);
        }

        /// <summary>
        /// A missing condition attribute is passed on as the _NONE_ marker, which the dispatch
        /// treats as equality.
        /// </summary>
        private void AddCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode)
        {
            var condition = amlCurrentNode.Attributes["condition"];
            var amlCondition = condition == null ? "_NONE_" : condition.Value;
            AddCondition(amlCurrentNode, camlCurrentNode, amlCondition);
        }

        private void AddCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, string amlCondition)
        {
            // The element's local name is the AML property name used to find the field definition.
            var fieldName = amlCurrentNode.LocalName;
            // smth strange with 'id' property definition
            if (fieldName == "id")
            {
                fieldName = "sp_guid";
            }

            // Finds the SPField item whose property_name matches; it is null when the definition
            // has no such item, and every handler that reaches InsertOperAndValue then throws on
            // it.
            var amlFieldDef = _amlDocumentLibraryDefinition.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "//Item[@type='SPField' and property_name='{0}']", fieldName));

            // conversion of AML condition to CAML
            switch (amlCondition.ToUpperInvariant())
            {
                case "_NONE_":
                case "EQ":
                    InsertOperAndValue("Eq", camlCurrentNode, amlFieldDef, amlCurrentNode.InnerText);
                    break;
                case "NE":
                    InsertOperAndValue("Neq", camlCurrentNode, amlFieldDef, amlCurrentNode.InnerText);
                    break;
                case "GE":
                    InsertOperAndValue("Geq", camlCurrentNode, amlFieldDef, amlCurrentNode.InnerText);
                    break;
                case "GT":
                    InsertOperAndValue("Gt", camlCurrentNode, amlFieldDef, amlCurrentNode.InnerText);
                    break;
                case "LE":
                    InsertOperAndValue("Leq", camlCurrentNode, amlFieldDef, amlCurrentNode.InnerText);
                    break;
                case "LT":
                    InsertOperAndValue("Lt", camlCurrentNode, amlFieldDef, amlCurrentNode.InnerText);
                    break;
                case "LIKE":
                    ProcessLikeCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "NOT LIKE":
                    throw new FormatException(string.Format(CultureInfo.CurrentCulture, "'not like' condition is impossible to convert to CAML: {0}", amlCurrentNode.OuterXml));
                case "BETWEEN":
                    ProcessBetweenCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "NOT BETWEEN":
                    ProcessNotBetweenCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "IN":
                    ProcessInCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "NOT IN":
                    ProcessNotInCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "IS":
                    ProcessIsCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "IS NOT":
                    ProcessIsNotCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "IS NULL":
                    ProcessIsNullCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                case "IS NOT NULL":
                    ProcessIsNotNullCondition(amlCurrentNode, camlCurrentNode, amlFieldDef);
                    break;
                default:
                    throw new FormatException(string.Format(CultureInfo.CurrentCulture, "'{0}' condition is impossible to convert to CAML: {1}", amlCondition, amlCurrentNode.OuterXml));
            }
        }

        /// <summary>
        /// Maps like patterns to CAML: '%abc' and '%abc%' become Contains abc, 'abc%' becomes
        /// BeginsWith abc, 'ab%cd%' becomes And(BeginsWith ab, Contains cd), and a value with no
        /// leading or trailing wildcard becomes Eq. A lone '*' or '%' emits nothing because it
        /// matches every row.
        /// </summary>
        private static void ProcessLikeCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            // Surrounding whitespace is dropped first, so ' %abc ' is handled as '%abc'.
            var amlValue = amlCurrentNode.InnerText.Trim();
            // '%ABC'
            if (amlValue.StartsWith(WILD_CARD_AST, StringComparison.OrdinalIgnoreCase) || amlValue.StartsWith(WILD_CARD_PER, StringComparison.OrdinalIgnoreCase))
            {
                if (amlValue.Length == 1)
                {
                    // do nothing. all records, obviously
                    return;
                }

                amlValue = amlValue.Substring(1);
                // '%ABC%'
                if (amlValue.EndsWith(WILD_CARD_AST, StringComparison.OrdinalIgnoreCase) || amlValue.EndsWith(WILD_CARD_PER, StringComparison.OrdinalIgnoreCase))
                {
                    // Only one trailing wildcard is removed; any inner wildcard stays part of the
                    // Contains value.
                    amlValue = amlValue.Substring(0, amlValue.Length - 1);
                }

                InsertOperAndValue("Contains", camlCurrentNode, amlFieldDef, amlValue);
            }
            else
            {
                if (amlValue.EndsWith(WILD_CARD_AST, StringComparison.OrdinalIgnoreCase) || amlValue.EndsWith(WILD_CARD_PER, StringComparison.OrdinalIgnoreCase))
                {
                    amlValue = amlValue.Substring(0, amlValue.Length - 1);

                    // With the trailing wildcard gone, an inner wildcard splits the value at the
                    // larger of the two indexes, e.g. 'ab%cd' gives pos 2, val1 'ab' and val2
                    // 'cd'.
                    var posAster = amlValue.IndexOf(WILD_CARD_AST, StringComparison.OrdinalIgnoreCase);
                    var posPercent = amlValue.IndexOf(WILD_CARD_PER, StringComparison.OrdinalIgnoreCase);
                    var pos = posAster >= posPercent ? posAster : posPercent;

                    // pos cannot be 0 here, because a leading wildcard took the other branch; -1
                    // means there is no inner wildcard.
                    if (pos > 0)
                    {
                        var newChildNode = AddChildElement(camlCurrentNode, "And");
                        var val1 = amlValue.Substring(0, pos);
                        var val2 = amlValue.Substring(pos + 1);
                        InsertOperAndValue("BeginsWith", newChildNode, amlFieldDef, val1);
                        InsertOperAndValue("Contains", newChildNode, amlFieldDef, val2);
                    }
                    else
                    {
                        InsertOperAndValue("BeginsWith", camlCurrentNode, amlFieldDef, amlValue);
                    }
                }
                else
                {
                    InsertOperAndValue("Eq", camlCurrentNode, amlFieldDef, amlValue);
                }
            }
        }

        /// <summary>
        /// Splits 'min and max' at the first 'and', found case-insensitively, e.g. '1 and 5' gives
        /// pos 2, min '1' and max '5', and emits And(Geq min, Leq max); text with no 'and' throws
        /// FormatException.
        /// </summary>
        private static void ProcessBetweenCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            var pos = -1;
            var max = amlCurrentNode.InnerText;
            if (max == null || max.Trim().Length == 0 ||
                (pos = max.ToUpperInvariant().IndexOf("AND", StringComparison.OrdinalIgnoreCase)) == -1)
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Wrong format of value for 'between' condition in the node '{0}'", amlCurrentNode.OuterXml));
            }

            var min = max.Substring(0, pos).Trim();
            // pos + 3 skips the three letters of 'and'.
            max = max.Substring(pos + 3).Trim();

            var newChildNode = AddChildElement(camlCurrentNode, "And");
            InsertOperAndValue("Geq", newChildNode, amlFieldDef, min);
            InsertOperAndValue("Leq", newChildNode, amlFieldDef, max);
        }

        /// <summary>
        /// "1 and 5" becomes Lt 1 Or Gt 5.
        /// </summary>
        private static void ProcessNotBetweenCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            var pos = -1;
            var max = amlCurrentNode.InnerText;
            // Parsing and its error message match ProcessBetweenCondition.
            if (max == null || max.Trim().Length == 0 ||
                (pos = max.ToUpperInvariant().IndexOf("AND", StringComparison.OrdinalIgnoreCase)) == -1)
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Wrong format of value for 'between' condition in the node '{0}'", amlCurrentNode.OuterXml));
            }

            var min = max.Substring(0, pos).Trim();
            max = max.Substring(pos + 3).Trim();

            var newChildNode = AddChildElement(camlCurrentNode, "Or");
            InsertOperAndValue("Lt", newChildNode, amlFieldDef, min);
            InsertOperAndValue("Gt", newChildNode, amlFieldDef, max);
        }

        /// <summary>
        /// Splits the value on commas and joins one Eq per item under an Or, e.g. 'a, b' gives
        /// Or(Eq a, Eq b); an empty item such as the middle of 'a,,b' becomes an Eq with an empty
        /// value.
        /// </summary>
        private static void ProcessInCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            var items = amlCurrentNode.InnerText.Split(',');
            var newChildNode = AddChildElement(camlCurrentNode, "Or");

            foreach (var v in items)
            {
                InsertOperAndValue("Eq", newChildNode, amlFieldDef, v.Trim());
            }
        }

        /// <summary>
        /// The opposite of 'in': an And holding one Neq per comma-separated item.
        /// </summary>
        private static void ProcessNotInCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            var items = amlCurrentNode.InnerText.Split(',');
            var newChildNode = AddChildElement(camlCurrentNode, "And");

            foreach (var v in items)
            {
                InsertOperAndValue("Neq", newChildNode, amlFieldDef, v.Trim());
            }
        }

        /// <summary>
        /// condition='is' accepts only the value null, in any case and with surrounding spaces
        /// ignored, and maps to IsNull; ProcessIsNotCondition does the same for IsNotNull.
        /// </summary>
        private static void ProcessIsCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            if (amlCurrentNode.InnerText.ToUpperInvariant().Trim() != "NULL")
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Wrong format of value for condition='is' (must be 'null'):  {0}", amlCurrentNode.OuterXml));
            }

            InsertOperAndValue("IsNull", camlCurrentNode, amlFieldDef, null);
        }

        private static void ProcessIsNotCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            if (amlCurrentNode.InnerText.ToUpperInvariant().Trim() != "NULL")
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Wrong format of value for condition='is not' (must be 'null'):  {0}", amlCurrentNode.OuterXml));
            }

            InsertOperAndValue("IsNotNull", camlCurrentNode, amlFieldDef, null);
        }

        /// <summary>
        /// 'is null' and 'is not null' carry the null in the condition itself, so the element text
        /// must be blank.
        /// </summary>
        private static void ProcessIsNullCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            if (amlCurrentNode.InnerText.Trim().Length != 0)
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Wrong format of value for condition='is null' (must be empty):  {0}", amlCurrentNode.OuterXml));
            }

            InsertOperAndValue("IsNull", camlCurrentNode, amlFieldDef, null);
        }

        private static void ProcessIsNotNullCondition(XmlNode amlCurrentNode, XmlNode camlCurrentNode, XmlNode amlFieldDef)
        {
            if (amlCurrentNode.InnerText.Trim().Length != 0)
            {
                throw new FormatException(string.Format(CultureInfo.CurrentCulture, "Wrong format of value for condition='is not null' (must be empty):  {0}", amlCurrentNode.OuterXml));
            }

            InsertOperAndValue("IsNotNull", camlCurrentNode, amlFieldDef, null);
        }

        /// <summary>
        /// Appends &lt;oper&gt;&lt;FieldRef Name=.../&gt;&lt;Value Type=.../&gt;&lt;/oper&gt;,
        /// taking name and type from the definition's sp_field_name and sp_field_type children;
        /// both must exist, since reading InnerText on a missing one throws.
        /// </summary>
        private static void InsertOperAndValue(string oper, XmlNode parentNode, XmlNode spFieldDefinitionInAML, string fieldValue)
        {
            var name = spFieldDefinitionInAML.SelectSingleNode("sp_field_name").InnerText;
            var type = spFieldDefinitionInAML.SelectSingleNode("sp_field_type").InnerText;

            var newNode = AddChildElement(parentNode, oper);
            var newFieldRefNode = (XmlElement)AddChildElement(newNode, "FieldRef");
            newFieldRefNode.SetAttribute("Name", name);

            var valueNode = (XmlElement)AddChildElement(newNode, "Value");
            valueNode.SetAttribute("Type", type);

            // A DateTime value carrying a time part gets IncludeTimeValue='TRUE', so the CAML
            // comparison uses the time as well as the date.
            if (type == "DateTime" && IncludeTimeValue(fieldValue))
            {
                valueNode.SetAttribute("IncludeTimeValue", "TRUE");
            }

            if (type == "DateTime")
            {
                // A null value, which the IsNull and IsNotNull handlers pass, or '__now()' becomes
                // the <Now/> element instead of text.
                if (fieldValue == null || fieldValue.Trim() == "__now()")
                {
                    XmlHelper.SetInnerXml(valueNode, "<Now/>");
                }
                else
                {
                    // A date-only value gets midnight UTC appended, so 'yyyy-MM-dd' becomes
                    // 'yyyy-MM-ddT00:00:00Z'; a value that already has a time is written as given.
                    valueNode.InnerText = IncludeTimeValue(fieldValue) ? fieldValue : string.Format(CultureInfo.InvariantCulture, "{0}T00:00:00Z", fieldValue);
                }
            }
            else
            {
                // For other types a null value leaves the Value element empty.
                if (fieldValue != null)
                {
                    valueNode.InnerText = fieldValue;
                }
            }
        }

        /// <summary>
        /// True when the eleventh character is 'T', the time separator in a value that begins with
        /// a yyyy-MM-dd date; null and shorter strings count as date-only.
        /// </summary>
        private static bool IncludeTimeValue(string fieldValue)
        {
            return fieldValue != null && fieldValue.Length > 10 && fieldValue[10] == 'T';
        }
    }
}
