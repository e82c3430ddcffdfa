/*
 * Builds and reads SOAP envelopes held in XmlDocument instances: responses carrying a Result,
 * faults with code, string and detail in the Aras fault namespace, message events, and the Item of
 * a request or response. Every builder goes through MakeBody_Implementation, which empties the
 * document before writing a fresh Envelope/Body, so building a response or a fault discards
 * whatever the document held. Readers use the XPath constants, which accept Envelope, Body and
 * Fault either in the SOAP envelope namespace or in no namespace. What a fault carries depends on
 * the InnovatorApplication flags for stack traces and exception details.
 */
using System;
using System.Linq;
using System.Xml;
using Aras.Server.Core.SoapActions;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal static class Soap
    {
        /// <summary>
        /// Prefix bound to ArasFaultUri on each Fault element; legacy_detail, legacy_faultstring,
        /// legacy_faultactor and the exception elements under detail are created in that namespace.
        /// </summary>
        internal const string ArasFaultNamespace = "af";
        internal const string ArasFaultUri = "http://www.innovator.example/InnovatorFault";

        /// <summary>
        /// Prefix for the Envelope, Body and Fault elements this class creates, always bound to
        /// SoapEnvUri.
        /// </summary>
        internal const string SoapNamespace = "SOAP-ENV";
        internal const string SoapEnvUri = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>
        /// Opening and closing text of an Envelope/Body using the same prefix and namespace as the
        /// elements built by MakeBody_Implementation; placing a payload string between them yields
        /// a SOAP envelope.
        /// </summary>
        internal const string EnvelopeBodyStart = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"" + SoapEnvUri + "\"><SOAP-ENV:Body>";
        internal const string EnvelopeBodyEnd = "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

        /// <summary>
        /// Matches either the SOAP envelope namespace or no namespace, so an Envelope written
        /// without a namespace declaration still matches the paths below.
        /// </summary>
        private const string SoapNamespaceCheck = "namespace-uri()='" + SoapEnvUri + "' or namespace-uri()=''";
        internal const string EnvelopeXPath = "/*[local-name()='Envelope' and (" + SoapNamespaceCheck + ")]";
        internal const string BodyXPath = "*[local-name()='Body' and (" + SoapNamespaceCheck + ")]";
        internal const string FaultXPath = "*[local-name()='Fault' and (" + SoapNamespaceCheck + ")]";
        /// <summary>
        /// Composed paths: EnvelopeBodyResultXPath selects Result directly under Body, and
        /// EnvelopeBodyFaultDetailXPath selects detail under Body/Fault. Result, Item and detail
        /// are matched by plain name, with no namespace.
        /// </summary>
        internal const string EnvelopeBodyXPath = EnvelopeXPath + "/" + BodyXPath;
        internal const string EnvelopeBodyResultXPath = EnvelopeBodyXPath + "/Result";
        internal const string ResultItemXPath = EnvelopeBodyResultXPath + "/Item";
        internal const string EnvelopeBodyFaultXPath = EnvelopeBodyXPath + "/" + FaultXPath;
        internal const string EnvelopeBodyFaultDetailXPath = EnvelopeBodyFaultXPath + "/detail";

        /// <summary>
        /// Replaces the document with Envelope/Body/{action}Response/Result holding msg as text.
        /// The SOAP action is restyled by the transformer and then reduced by
        /// FormatSoapActionForResponse, so a quoted absolute URI ending in /ApplyItem, if the
        /// transformer leaves it as is, gives an element named ApplyItemResponse; a null action
        /// gives just Response.
        /// </summary>
        internal static void MakeResponseMessage(XmlDocument xmlDom, string msg, string soapAction, ISoapActionNameTransformer soapActionNameTransformer)
        {
            if (xmlDom == null)
            {
                throw new ArgumentNullException(nameof(xmlDom));
            }

            if (msg == null)
            {
                throw new ArgumentNullException(nameof(msg));
            }

            XmlElement body = MakeBody_Implementation(xmlDom);
            string action = FormatSoapActionForResponse(soapActionNameTransformer.TransformSoapActionStyle(soapAction));

            // Setting InnerText stores msg as text, so markup inside msg is escaped rather than
            // parsed into child nodes.
            _ = body.AppendNewNode(action + "Response")
                .AppendNewNode("Result")
                .InnerText = msg;
        }

        /// <summary>
        /// Replaces the document with Envelope/Body/Result/id and returns the id element.
        /// </summary>
        internal static XmlNode MakeResponseId(XmlDocument xml, string id)
        {
            if (xml == null)
            {
                throw new ArgumentNullException(nameof(xml));
            }

            XmlElement result = MakeBordersImplementation(xml).AppendNewNode("id");
            result.InnerText = id;

            return result;
        }

        /// <summary>
        /// Both MakeBody overloads clear the document and return the new, empty Body element; this
        /// form omits the i18n namespace declaration.
        /// </summary>
        internal static XmlElement MakeBody(XmlDocument xmlDom)
        {
            if (xmlDom == null)
            {
                throw new ArgumentNullException(nameof(xmlDom));
            }

            return MakeBody(xmlDom, false);
        }

        internal static XmlElement MakeBody(XmlDocument xmlDom, bool useI18NNamespace)
        {
            if (xmlDom == null)
            {
                throw new ArgumentNullException(nameof(xmlDom));
            }

            return MakeBody_Implementation(xmlDom, useI18NNamespace);
        }

        /// <summary>
        /// Builds a fresh Envelope/Body and returns a new Result element under Body, into which
        /// callers append their payload.
        /// </summary>
        internal static XmlElement MakeBordersImplementation(this XmlDocument xmlDom, bool useI18NNamespace)
            => MakeBody_Implementation(xmlDom, useI18NNamespace).AppendNewNode("Result");

        internal static XmlElement MakeBordersImplementation(this XmlDocument xmlDom) =>
            MakeBordersImplementation(xmlDom, false);

        /// <summary>
        /// Overwrites the text of an existing Body/Result, removing any child elements it had; when
        /// there is no Result the document is left unchanged.
        /// </summary>
        internal static void SetResult(XmlDocument xmlDom, string resultText)
        {
            if (xmlDom == null)
            {
                throw new ArgumentNullException(nameof(xmlDom));
            }

            XmlNode resultNode = xmlDom.SelectSingleNode(EnvelopeBodyResultXPath);

            if (resultNode is not null)
            {
                resultNode.InnerText = resultText;
            }
        }

        /// <summary>
        /// Returns the text of Body/Fault/faultstring, or an empty string when the document has no
        /// such element.
        /// </summary>
        internal static string GetFaultString(XmlDocument dom)
        {
            if (dom == null)
            {
                throw new ArgumentNullException(nameof(dom));
            }

            XmlNode faultstring = dom.SelectSingleNode(EnvelopeBodyFaultXPath + "/faultstring");

            return faultstring is null ? string.Empty : faultstring.InnerText;
        }

        /// <summary>
        /// In XPath, faultcode!='0' is true only when a faultcode child exists whose text is not 0,
        /// so a Fault with no faultcode counts neither here nor in HasZeroFault, though it does in
        /// HasAnyFault.
        /// </summary>
        internal static bool HasNonZeroFault(XmlDocument dom) =>
            dom.SelectSingleNode(EnvelopeBodyXPath + "/" + FaultXPath + "[faultcode!='0']") is not null;

        internal static bool HasAnyFault(XmlDocument dom) => dom.SelectSingleNode(EnvelopeBodyFaultXPath) is not null;

        /// <summary>
        /// With ignoreZeroFaultCode set, a Fault whose faultcode is 0 is not reported; otherwise
        /// any Body/Fault is.
        /// </summary>
        public static bool HasFault(XmlDocument dom, bool ignoreZeroFaultCode) =>
            ignoreZeroFaultCode ? HasNonZeroFault(dom) : HasAnyFault(dom);

        internal static bool HasZeroFault(XmlDocument dom) =>
            dom.SelectSingleNode(EnvelopeBodyXPath + "/" + FaultXPath + "[faultcode='0']") is not null;

        /// <summary>
        /// Prefers faultstring; when it is absent, falls back to the combined text of the fault
        /// detail, and to an empty string when neither exists.
        /// </summary>
        internal static string GetHumanReadableFaultMessage(XmlDocument faultDom) => (
            faultDom.SelectSingleNode(EnvelopeBodyXPath + "/" + FaultXPath + "/faultstring") ??
            faultDom.SelectSingleNode(EnvelopeBodyFaultDetailXPath)
        )?.InnerText ?? string.Empty;

        /// <summary>
        /// Returns null when there is no Body/Result or the match is not an element; throws only
        /// for a null document.
        /// </summary>
        internal static XmlElement GetResultNodeFromResponse(XmlDocument xmlDocument) =>
            (xmlDocument ?? throw new ArgumentNullException(nameof(xmlDocument))).SelectSingleNode(EnvelopeBodyResultXPath) as XmlElement;

        /// <summary>
        /// Requires an existing Body/Fault, otherwise throws ArgumentException; the code is written
        /// in XmlQualifiedName.ToString form into the faultcode child obtained through
        /// AppendNewElementIfNotExist.
        /// </summary>
        internal static void SetFaultCode(XmlDocument faultDom, XmlQualifiedName faultCode) =>
            (faultDom.SelectSingleNode(EnvelopeBodyFaultXPath) ?? throw new ArgumentException("Must contain Fault tag.", nameof(faultDom)))
                                .AppendNewElementIfNotExist("faultcode").InnerText = faultCode.ToString();

        /// <summary>
        /// Extension form using the lenient search, which may fall back to an Item anywhere in the
        /// document.
        /// </summary>
        internal static XmlElement GetNotNullRequestItem(this XmlDocument dom, IErrorLookup errorLookup) => GetNotNullRequestItem(dom, errorLookup, strictMode: false);

        /// <summary>
        /// Search order: the root element itself when it is named Item; then an Item grandchild of
        /// Body, as in Body/ApplyItem/Item; then an Item directly under Body; and, unless
        /// strictMode is set, the first Item anywhere in document order. An empty document or no
        /// match throws the request-side not-found exception.
        /// </summary>
        internal static XmlElement GetNotNullRequestItem(XmlDocument dom, IErrorLookup errorLookup, bool strictMode)
        {
            XmlElement item = dom.DocumentElement;

            if (item is not null)
            {
                if (string.Equals(item.Name, "Item", StringComparison.Ordinal))
                {
                    return item;
                }

                // Reset so that a failed search below ends with null rather than the non-Item
                // root.
                item = null;

                if (dom.SelectSingleNode(EnvelopeBodyXPath) is XmlNode body)
                {
                    item = (XmlElement)body.SelectSingleNode("./*/Item");

                    if (item is null)
                    {
                        item = (XmlElement)body.SelectSingleNode("./Item");
                    }
                }

                if (item is null && !strictMode)
                {
                    item = (XmlElement)dom.SelectSingleNode("//Item");
                }
            }
            if (item is null)
            {
                throw ServerExceptionFactory.Create(errorLookup, typeof(TagItemIsNotFoundInRequestException));
            }

            return item;
        }

        /// <summary>
        /// Same pattern for responses: the root Item, then Body/Result/Item, then the first Item
        /// anywhere in the document; with no strict mode, any Item is accepted before the
        /// response-side not-found exception is thrown.
        /// </summary>
        internal static XmlElement GetNotNullResponseItem(XmlDocument dom, IErrorLookup errorLookup)
        {
            XmlElement item = dom.DocumentElement;

            if (item is not null)
            {
                if (string.Equals(item.Name, "Item", StringComparison.Ordinal))
                {
                    return item;
                }

                item = null;

                if (GetResultNodeFromResponse(dom) is XmlNode resultNode)
                {
                    item = (XmlElement)resultNode.SelectSingleNode("./Item");
                }

                if (item is null)
                {
                    item = (XmlElement)dom.SelectSingleNode("//Item");
                }
            }

            if (item is null)
            {
                throw ServerExceptionFactory.Create(errorLookup, typeof(TagItemIsNotFoundInResponseException));
            }

            return item;
        }

        /// <summary>
        /// Records a key/value pair. When the document has a Fault, it goes into the fault detail
        /// as message with key and value attributes, and nothing is written if that Fault has no
        /// detail; otherwise it goes into Body/Message as event with name and value. In both places
        /// an entry with the same key is updated in place instead of being duplicated.
        /// </summary>
        internal static void SetMessage(this XmlDocument outDom, string key, string value)
        {
            XmlElement detailNode;

            if (HasAnyFault(outDom))
            {
                if (outDom.SelectSingleNode(EnvelopeBodyFaultDetailXPath) is XmlNode faultDetailNode)
                {
                    detailNode = (XmlElement)faultDetailNode.SelectSingleNode($"message[@key='{key}']");

                    if (detailNode is null)
                    {
                        detailNode = (XmlElement)faultDetailNode.AppendChild(outDom.CreateElement("message"));
                        detailNode.SetAttribute(@"key", key);
                    }

                    detailNode.SetAttribute(@"value", value);
                }

                // Returns here whether or not detail existed, so a faulted document never gains a
                // Message element.
                return;
            }

            XmlElement messageNode = GetMessageNode(outDom);

            detailNode = (XmlElement)messageNode.SelectSingleNode($"event[@name='{key}']");

            if (detailNode is null)
            {
                detailNode = messageNode.AppendNewNode("event");
            }

            detailNode.SetAttribute(@"name", key);
            detailNode.SetAttribute(@"value", value);
        }

        /// <summary>
        /// Expects Envelope/Body to exist; returns its Message child, adding one when missing.
        /// </summary>
        internal static XmlElement GetMessageNode(XmlDocument outDom) =>
            ((XmlElement)outDom.SelectSingleNode(EnvelopeBodyXPath)).AppendNewElementIfNotExist("Message");

        /// <summary>
        /// These shorter overloads carry no exception, so the fault gets no exception element; the
        /// code is written in XmlQualifiedName.ToString form.
        /// </summary>
        internal static void SetErrorMessage(XmlDocument xmlDom, XmlQualifiedName faultCode, string faultString)
        {
            SetErrorMessageImplementation(xmlDom, faultCode.ToString(), faultString, null, null);
        }

        internal static void SetErrorMessage(this XmlDocument xmlDom, XmlQualifiedName faultCode, string faultString, string legacyFaultString)
        {
            SetErrorMessageImplementation(xmlDom, faultCode.ToString(), faultString, legacyFaultString, null);
        }

        /// <summary>
        /// Builds a general server fault from e, with its message as faultstring. When
        /// actionDescription is given, a legacy string is formed: a
        /// System.InvalidOperationException from source MyLib during save yields
        /// "System.InvalidOperationException exception during save in MyLib". Whether exception
        /// details are included comes from InnovatorApplication.SetErrorMessageDetails.
        /// </summary>
        internal static void SetErrorMessage(XmlDocument faultDom, Exception e, string actionDescription)
        {
            string legacyFaultString = string.IsNullOrEmpty(actionDescription)
                ? null
                : e.GetType().FullName + " exception during " + actionDescription + " in " + e.Source;

            SetErrorMessage(faultDom, FaultCodes.Aras_GeneralServerFault, e.Message, legacyFaultString, e);
        }

        /// <summary>
        /// Without an exception, only the fault skeleton is written; with one,
        /// SetErrorMessageStatic also writes the exception chain.
        /// </summary>
        internal static void SetErrorMessage(XmlDocument xmlDom, XmlQualifiedName faultCode, string faultString, string legacyFaultString, Exception exception)
        {
            if (exception == null)
            {
                SetErrorMessageImplementation(xmlDom, faultCode.ToString(), faultString, legacyFaultString, null);
                return;
            }

            SetErrorMessageStatic(xmlDom, faultCode, faultString, legacyFaultString, exception, InnovatorApplication.SetErrorMessageDetails);
        }

        /// <summary>
        /// Writes the fault, then appends an af:exception element under detail and nests each
        /// InnerException inside the previous one, so an exception with two nested causes gives
        /// exception/innerException/innerException. When SetErrorMessageStackTrace is off, no trace
        /// is passed and none is written.
        /// </summary>
        internal static void SetErrorMessageStatic(XmlDocument xmlDom, XmlQualifiedName faultCode, string faultString, string legacyFaultString, Exception exception, bool includeExceptionDetails)
        {
            string stackTrace = InnovatorApplication.SetErrorMessageStackTrace ? exception.StackTrace : null;
            SetErrorMessageImplementation(xmlDom, faultCode.ToString(), faultString, legacyFaultString, stackTrace);

            // detail is present here because SetErrorMessageImplementation has just rebuilt the
            // envelope with it.
            XmlNode detailNode = xmlDom.SelectSingleNode(EnvelopeBodyFaultDetailXPath);
            var exceptionNode = xmlDom.CreateElement(ArasFaultNamespace, "exception", ArasFaultUri);

            ExceptionToXml(exceptionNode, exception, includeExceptionDetails);
            detailNode.AppendChild(exceptionNode);

            InnerExceptionToXml(exception.InnerException, exceptionNode, includeExceptionDetails);
        }

        /// <summary>
        /// Replaces the document with Envelope/Body/Fault holding faultcode, faultstring and
        /// detail, and declares the af prefix on Fault. detail always gets legacy_detail with the
        /// fault string, gets legacy_faultstring only for a non-empty legacy string, and gets
        /// legacy_faultactor with a stack trace only when SetErrorMessageStackTrace is on. A null
        /// document is a no-op; a null faultString throws.
        /// </summary>
        internal static void SetErrorMessageImplementation(XmlDocument xmlDom, string faultCode, string faultString, string legacyFaultString, string stackTrace)
        {
            if (xmlDom == null)
            {
                return;
            }

            if (faultString == null)
            {
                throw new ArgumentNullException(nameof(faultString));
            }

            XmlElement body = MakeBody_Implementation(xmlDom);

            var faultNode = (XmlElement)body.AppendChild(xmlDom.CreateElement(SoapNamespace, "Fault", SoapEnvUri));
            faultNode.SetAttribute("xmlns:" + ArasFaultNamespace, ArasFaultUri);

            var faultCodeNode = faultNode.AppendNewNode("faultcode");
            var faultStringNode = faultNode.AppendNewNode("faultstring");
            var detailNode = faultNode.AppendNewNode("detail");

            faultCodeNode.InnerText = faultCode;
            // workaround against ArgumentException:Invalid input: ']]>'
            faultStringNode.AppendChild(xmlDom.CreateCDataSection(faultString.Replace("]]>", "]]<![CDATA[<")));
            var xmlElement = (XmlElement)detailNode.AppendChild(xmlDom.CreateElement(ArasFaultNamespace, "legacy_detail", ArasFaultUri));
            xmlElement.AppendChild(xmlDom.CreateCDataSection(faultString.Replace("]]>", "]]<![CDATA[<")));

            if (!string.IsNullOrEmpty(legacyFaultString))
            {
                var childNode = (XmlElement)detailNode.AppendChild(xmlDom.CreateElement(ArasFaultNamespace, "legacy_faultstring", ArasFaultUri));
                childNode.AppendChild(xmlDom.CreateCDataSection(legacyFaultString.Replace("]]>", "]]<![CDATA[<")));
            }

            if (InnovatorApplication.SetErrorMessageStackTrace)
            {
                if (string.IsNullOrEmpty(stackTrace))
                {
                    // With no trace supplied, the current call stack is recorded, which shows this
                    // method's callers rather than the point where any exception was thrown.
                    stackTrace = Environment.StackTrace;
                }

                SetErrorStackTrace(xmlDom, detailNode, stackTrace);
            }
        }

        /// <summary>
        /// Recurses down the InnerException chain, appending each cause as af:innerException inside
        /// the element of the exception that wraps it, and stops at the first null.
        /// </summary>
        private static void InnerExceptionToXml(Exception innerException, XmlNode contextNode, bool includeExceptionDetails)
        {
            if (innerException == null)
            {
                return;
            }

            var exceptionNode = contextNode.OwnerDocument.CreateElement(ArasFaultNamespace, "innerException", ArasFaultUri);

            ExceptionToXml(exceptionNode, innerException, includeExceptionDetails);
            _ = contextNode.AppendChild(exceptionNode);

            InnerExceptionToXml(innerException.InnerException, exceptionNode, includeExceptionDetails);
        }

        /// <summary>
        /// Writes the message, the full type name and, when SetErrorMessageStackTrace is on, the
        /// stack trace as af-prefixed attributes; for an InnovatorServerException with
        /// FailedDetails, and only when includeExceptionDetails is set, those details are appended
        /// as child XML.
        /// </summary>
        private static void ExceptionToXml(XmlElement contextNode, Exception exception, bool includeExceptionDetails)
        {
            contextNode.SetAttribute("af:message", exception.Message);
            contextNode.SetAttribute("af:type", exception.GetType().FullName);

            if (InnovatorApplication.SetErrorMessageStackTrace)
            {
                contextNode.SetAttribute("af:stackTrace", exception.StackTrace);
            }

            if (includeExceptionDetails &&
                exception is InnovatorServerException innException &&
                innException.FailedDetails is not null)
            {
                _ = contextNode.AppendChild((XmlElement)innException.FailedDetails.ToXmlElement(contextNode.OwnerDocument));
            }
        }

        /// <summary>
        /// Reuses a legacy_faultactor in the Aras fault namespace under detail when present, else
        /// appends one, then sets its text to the trace, so repeated calls overwrite rather than
        /// add.
        /// </summary>
        private static void SetErrorStackTrace(XmlDocument faultDom, XmlNode detailNode, string stackTrace)
        {
            XmlNode faultInfoNode = detailNode.SelectSingleNode(@"*[local-name()='" + "legacy_faultactor' and namespace-uri()='" + ArasFaultUri + "' ]");

            if (faultInfoNode == null)
            {
                faultInfoNode = detailNode.AppendChild(faultDom.CreateElement(ArasFaultNamespace, "legacy_faultactor", ArasFaultUri));
            }

            faultInfoNode.InnerText = stackTrace;
        }

        private static XmlElement MakeBody_Implementation(XmlDocument xmlDom) => MakeBody_Implementation(xmlDom, false);

        /// <summary>
        /// Empties the whole document first, then appends SOAP-ENV:Envelope with a Body child and
        /// returns Body; with useI18NNamespace the Envelope also declares the i18n prefix.
        /// </summary>
        private static XmlElement MakeBody_Implementation(XmlDocument xmlDom, bool useI18NNamespace)
        {
            xmlDom.RemoveAll();

            var envelope = (XmlElement)xmlDom.AppendChild(xmlDom.CreateElement(SoapNamespace, "Envelope", SoapEnvUri));

            if (useI18NNamespace)
            {
                envelope.SetAttribute("xmlns:i18n", @"http://www.innovator.example/I18N");
            }

            return (XmlElement)envelope.AppendChild(xmlDom.CreateElement(SoapNamespace, "Body", SoapEnvUri));
        }

        /// <summary>
        /// Removes every double quote, then, only for a well-formed absolute URI, keeps the text
        /// after the last slash; a plain name such as ApplyItem passes through unchanged and null
        /// stays null.
        /// </summary>
        private static string FormatSoapActionForResponse(string soapaction)
        {
            if (soapaction is not null)
            {
                soapaction = soapaction.Replace(@"""", string.Empty);
                if (Uri.IsWellFormedUriString(soapaction, UriKind.Absolute))
                {
                    soapaction = soapaction.Split('/').Last();
                }
            }

            return soapaction;
        }
    }
}
