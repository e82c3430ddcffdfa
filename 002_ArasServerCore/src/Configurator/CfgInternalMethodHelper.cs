/*
 * Shared checks and builders for the configurator server methods in this namespace. It verifies
 * that a request item is a Method, throws a server exception for a required reference that is
 * null, parses encoded expression text into an XML element, and creates new IOM items without the
 * isNew and isTemp attributes.
 */
using System;
using System.Xml;
using Aras.IOM;
using Aras.Net;

namespace Aras.Server.Core.Configurator
{
    internal static class CfgInternalMethodHelper
    {
        /// <summary>
        /// A null element throws an ArgumentNullException. Otherwise either a "type" attribute of
        /// Method, ignoring case, or a "typeId" equal to the fixed id, also ignoring case, is
        /// enough to pass.
        /// </summary>
        internal static void VerifyItemIsMethodItemTypeAndThrowException(XmlElement itemXml)
        {
            if (itemXml == null)
            {
                throw new ArgumentNullException(nameof(itemXml));
            }

            if (!"Method".Equals(itemXml.GetAttribute("type"), StringComparison.OrdinalIgnoreCase)
                && !"87879A09B8044DE380D59DF22DE1867F".Equals(itemXml.GetAttribute("typeId"), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The requested method has to be called with the \"Method\" type or the corresponding typeId");
            }
        }

        /// <summary>
        /// Turns a missing required reference into an InnovatorServerException that carries the
        /// caller's message.
        /// </summary>
        internal static void CheckNotNullAndThrowException(object reference, string exceptionMessage)
        {
            if (reference == null)
            {
                throw new InnovatorServerException(exceptionMessage);
            }
        }

        /// <summary>
        /// Null or empty text gives null instead of an exception, so callers decide whether a
        /// missing expression is an error. Malformed XML is reported as an
        /// InnovatorServerException. Otherwise the parsed root element is returned, with
        /// insignificant whitespace dropped.
        /// </summary>
        internal static XmlNode GetXmlNodeFromString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            var dom = BaseXml.CreateNewXMLDocument();
            try
            {
                dom.PreserveWhitespace = false;
                XmlHelper.LoadXml(dom, text);
            }
            catch (XmlException)
            {
                throw new InnovatorServerException("An incoming expression is not well formed. Please check format");
            }

            return dom.DocumentElement;
        }

        /// <summary>
        /// Called as an extension on Innovator; a null Innovator gives null and no item. The
        /// returned item has no isNew or isTemp attribute.
        /// </summary>
        internal static Item newItemEx(this Innovator innovator, string itemTypeName)
        {
            if (innovator == null)
            {
                return null;
            }
            var item = innovator.newItem(itemTypeName);
            item.removeAttribute("isNew");
            item.removeAttribute("isTemp");
            return item;
        }
    }
}
