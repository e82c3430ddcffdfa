/*
 * Offers older item-retrieval calls on top of an internal item getter and error lookup. Most
 * members forward their documents unchanged. GetItemByName and GetItemById first validate their
 * arguments, writing an error text from the lookup into a new document as a SOAP fault instead of
 * throwing. They then build an Item request element and pass it with that document to the getter.
 * GetItemByCriteria runs a query and reduces the response to a comma-separated id list, which
 * GetItemByCriteriaEx reuses, while MakeFieldListArray is a self-contained parser of select lists.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using Aras.Server.Core.Abstractions;

    public class GetItemProxy : CCProxy, IGetItem
    {
        private readonly Abstractions.Internal.IErrorLookup _errorLookup;
        private readonly Abstractions.Internal.IGetItem _getItem;

        internal GetItemProxy(Abstractions.Internal.IErrorLookup errorLookup, Abstractions.Internal.IGetItem getItem)
        {
            _errorLookup = errorLookup;
            _getItem = getItem;
        }

        public void GetSingleItem(string itemTypeName, string itemId, string selectProperties, XmlDocument outDom)
        {
            _getItem.GetSingleItem(itemTypeName, itemId, selectProperties, outDom);
        }

        /// <summary>
        /// Obosolete starting from 9.3.0 SP5.
        /// </summary>
        [Obsolete("Obosolete starting from 9.3.0 SP5.", false)]
        public XmlDocument GetItemByName(string ctName, string name, int levels, string configPath, string selectAttribute)
        {
            XmlDocument retVal = BaseXml.CreateNewXMLDocument();

            // The name is checked before the type, so when both are missing only the name error is
            // reported; errors go into the returned document rather than being thrown.
            if (string.IsNullOrEmpty(name))
            {
                var errorMessage = _errorLookup.Lookup("GetItemByName_NameNotSpecified");
                Soap.SetErrorMessage(retVal, FaultCodes.Aras_GeneralServerFault, errorMessage,
                    "GetItemByName: name was not specified");
                return retVal;
            }

            if (string.IsNullOrEmpty(ctName))
            {
                var errorMessage = _errorLookup.Lookup("GetItemById_ItemTypeNameNotSpecified");
                Soap.SetErrorMessage(retVal, FaultCodes.Aras_GeneralServerFault, errorMessage,
                    "GetItemByName: ItemType name was not specified");
                return retVal;
            }
            
            // Loading replaces whatever retVal held with a single Empty root before the request is
            // built.
            retVal.LoadXml("<Empty />");
            // The Item element is created by retVal but not appended to it; it is handed to the
            // getter separately, by ref, alongside retVal.
            XmlElement item = retVal.CreateElement("Item");
            item.SetAttribute("type", ctName);
            BaseXml.AppendNewNode(item, "name").InnerText = name;
            if (!string.IsNullOrEmpty(configPath))
            {
                item.SetAttribute("config_path", configPath);
            }
            if (!string.IsNullOrEmpty(selectAttribute))
            {
                item.SetAttribute("select", selectAttribute);
            }
            
            // Compared with GetItemById, the request carries the name as a child element and the
            // second argument is true; levels is passed through unchanged.
            _getItem.CallGetItemAndDoNotIgnorePermissions(ref item, true, -1, levels, ref retVal);
            return retVal;
        }
        
        /// <summary>
        /// Obosolete starting from 9.3.0 SP5. Use Innovator.getItemById instead.
        /// </summary>
        [Obsolete("Obosolete starting from 9.3.0 SP5. Use Innovator.getItemById instead.", false)]
        public XmlDocument GetItemById(string ctName, string id, int levels, string configPath, string selectAttr)
        {
            XmlDocument retVal = BaseXml.CreateNewXMLDocument();

            if (string.IsNullOrEmpty(id))
            {
                var errorMessage = _errorLookup.Lookup("GetItemById_IDNotSpecified");
                Soap.SetErrorMessage(retVal, FaultCodes.Aras_GeneralServerFault,
                    errorMessage, "GetItemById: ID was not specified");
                return retVal;
            }

            if (string.IsNullOrEmpty(ctName))
            {
                var errorMessage = _errorLookup.Lookup("GetItemById_ItemTypeNameNotSpecified");
                Soap.SetErrorMessage(retVal, FaultCodes.Aras_GeneralServerFault, errorMessage,
                    "GetItemById: ItemType name was not specified");
                return retVal;
            }

            retVal.LoadXml("<Empty />");
            XmlElement item = retVal.CreateElement("Item");
            item.SetAttribute("type", ctName);
            // Here the id goes in as an attribute rather than a name child, and the getter call
            // below passes false where GetItemByName passes true.
            item.SetAttribute("id", id);
            if (!string.IsNullOrEmpty(configPath))
            {
                item.SetAttribute("config_path", configPath);
            }
            if (!string.IsNullOrEmpty(selectAttr))
            {
                item.SetAttribute("select", selectAttr);
            }

            _getItem.CallGetItemAndDoNotIgnorePermissions(ref item, false, -1, levels, ref retVal);
            return retVal;
        }

        /// <summary>
        /// Obsolete since 11 or earlier. Do not use in server code
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Do not use in server code", false)]
        public string[] MakeFieldListArray(string selectList)
        {
            if (selectList == null)
            {
                throw new ArgumentNullException("selectList");
            }

            // Default result, kept when brackets are unbalanced: the two-element array {"*",
            // null}.
            var listOut = new string[] { "*", null }.Clone() as string[];
            string[] listInt = { string.Empty };
            string val = string.Empty;
            var needToSplit = 0;
            var k = 0;
            const char Quote = ',';
            const char OpeningBracket = '(';
            const char ClosingBracket = ')';
            const char Space = ' ';
            
            // Splits at commas outside brackets and drops every space, including spaces inside
            // brackets. A comma inside brackets falls to the default case and stays in the current
            // field, so for "a, b(c,d), e" the fields are "a", "b(c,d)" and "e".
            for (var i = 0; i < selectList.Length; i++)
            {
                switch (selectList[i])
                {
                    case Quote when needToSplit == 0:
                        k++;
                        // Each top-level comma grows the array to one more slot than the fields
                        // stored so far, leaving a trailing null slot.
                        Array.Resize(ref listInt, k + 1);
                        listInt[k - 1] = val;
                        val = string.Empty;
                        break;
                    // Once a closing bracket has driven the depth below zero, the next comma
                    // abandons parsing and returns the default array.
                    case Quote when needToSplit < 0:
                        return listOut;
                    case OpeningBracket:
                        needToSplit++;
                        val += selectList[i];
                        break;
                    case ClosingBracket:
                        needToSplit--;
                        val += selectList[i];
                        break;
                    case Space:
                        break;
                    default:
                        val += selectList[i];
                        break;
                }
            }

            // The last field is stored and the array again ends with a null slot: "a, b(c,d), e"
            // yields {"a", "b(c,d)", "e", null}, "a" yields {"a", null}, and an empty input skips
            // this step and yields {""}.
            if (val.Length > 0)
            {
                Array.Resize(ref listInt, k + 2);
                listInt[k] = val;
            }

            // Brackets left unbalanced at the end, such as "b(c", keep the default {"*", null}.
            if (needToSplit == 0)
            {
                listOut = listInt.Clone() as string[];
            }

            return listOut;
        }
        
        /// <summary>
        /// Obosolete starting from 9.3.0 SP5. Use ItemMethodFactory.getItemGetter().GetItems instead.
        /// </summary>
        [Obsolete("Obsolete starting from 9.3.0 SP5.", false)]
        public string GetItemByCriteria(XmlDocument itemDom, XmlDocument responseDom)
        {
            if (itemDom == null)
            {
                throw new ArgumentNullException("itemDom");
            }

            if (responseDom == null)
            {
                throw new ArgumentNullException("responseDom");
            }

            // The getter fills responseDom first; the id list is then read back from it.
            _getItem.GetItem(itemDom, responseDom);
            var builder = new List<string>();
            // Matches Item elements under Result inside a SOAP Envelope and Body, accepting either
            // the SOAP envelope namespace or no namespace on those two wrappers.
            const string xpath = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]"
                + "/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item";

            foreach (XmlElement item in responseDom.SelectNodes(xpath))
            {
                // An Item without an id attribute adds an empty entry, since GetAttribute returns
                // an empty string for a missing attribute.
                builder.Add(item.GetAttribute("id"));
            }

            // No matching items give an empty string.
            return string.Join(",", builder);
        }
        
        /// <summary>
        /// Obosolete starting from 9.3.0 SP5. Use ItemMethodFactory.getItemGetter().GetItems instead.
        /// </summary>
        [Obsolete("Obsolete starting from 9.3.0 SP5.", false)]
        public bool GetItemByCriteriaEx(ref XmlDocument inDom, ref XmlDocument outDom, ref StringBuilder sql, ref string where, ref short counter,
            short parentNum, ref string result, string nodeName1, string nodeName2)
        {
            // Only inDom, outDom and result are used; the other parameters are accepted and
            // ignored. The return is true when the joined id string is non-empty, so one item
            // lacking an id yields false, while two such items yield "," and true.
            result = GetItemByCriteria(inDom, outDom);
            return !string.IsNullOrEmpty(result);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void GetItem(ref XmlDocument itemDom, ref XmlDocument passedResponseDom)
        {
            // This and the following obsolete forwards pass the ref documents on as plain
            // references; the getter can fill them, but the caller's variables are never
            // reassigned.
            _getItem.GetItem(itemDom, passedResponseDom);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void GetRelatedItem(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            _getItem.GetRelatedItem(itemDom, responseDom);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void GetItemAllVersions(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            _getItem.GetItemAllVersions(itemDom, responseDom);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void GetItemLastVersion(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            _getItem.GetItemLastVersion(itemDom, responseDom);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void GetItemRelationships(ref XmlDocument inDom, ref XmlDocument outDom)
        {
            _getItem.GetItemRelationships(inDom, outDom);
        }
    }
}
