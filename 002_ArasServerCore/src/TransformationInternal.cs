/*
 * Two-stage text template substitution. Stage 1 replaces each `$[name]` token with the user name,
 * the user's alias, today's date, the current time, or the value of a Variable item looked up
 * through IGetItem. Stage 2 turns each `${xpath}` token into an xsl:value-of inside one
 * text-output template that matches matchName. It compiles that stylesheet and runs it against the
 * given element. Substitution chains optional XML escaping, stage 1 and stage 2, and can turn
 * failures into a returned debug text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Core.Utils;
using Aras.VisualBasic.CompilerServices;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class TransformationInternal : ITransformation
    {
        /// <summary>
        /// Matches "$[" followed by any characters other than ']' up to the first ']'. Brackets
        /// cannot nest inside a token.
        /// </summary>
        private static readonly Regex _substitutionStageRegex = new Regex("\\$\\[([^]]*)]", RegexOptions.Compiled);
        /// <summary>
        /// Stage-2 tokens run from "${" to the first '}', so the XPath inside cannot contain '}'.
        /// </summary>
        private static readonly Regex _substitutionStage2Regex = new Regex("\\$\\{([^\\}]*)}", RegexOptions.Compiled);

        private readonly IGetItem _getItem;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly ITransactionManager _transactionManager;
        private readonly ILogger<TransformationInternal> _logger;

        public TransformationInternal(
            IGetItem getItem,
            ILogonUserInfo logonUserInfo,
            IInnovatorServerConfig serverConfig,
            ITransactionManager transactionManager,
            ILogger<TransformationInternal> logger)
        {
            _getItem = getItem;
            _logonUserInfo = logonUserInfo;
            _serverConfig = serverConfig;
            _transactionManager = transactionManager;
            _logger = logger;
        }

        public string SubstitutionStage1Internal(string body)
        {
            return SubstitutionStage(ref body, stage1substfcn);
        }

        /// <summary>
        /// Keys are compared ignoring case through ToUpperInvariant. When a lookup returns a fault
        /// or no matching node, the token becomes an empty string.
        /// </summary>
        private string stage1substfcn(string val)
        {
            string returnValue = string.Empty;
            XmlDocument queryDom = BaseXml.CreateNewXMLDocument();
            XmlDocument resultDom = BaseXml.CreateNewXMLDocument();
            if (string.Equals(val?.ToUpperInvariant(), "USER", StringComparison.Ordinal))
            {                
                returnValue += _logonUserInfo.ArasUser;
            }
            else if (string.Equals(val?.ToUpperInvariant(), "ALIAS", StringComparison.Ordinal))
            {
                // Queries Alias items whose source_id is the current user's id. The keyed_name of
                // the first result's related_id becomes the value.
                queryDom.LoadXml("<Item type='Alias'><source_id>" + _logonUserInfo.ArasUserId + "</source_id></Item>");
                _getItem.GetItem(queryDom, resultDom);

                if (!Soap.HasAnyFault(resultDom))
                {
                    // The XPath accepts an Envelope and Body element either in the SOAP 1.1
                    // envelope namespace or in no namespace.
                    var returnNode = resultDom.SelectSingleNode(
                        "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type = 'Alias']/related_id/@keyed_name");
                    if (returnNode != null)
                    {
                        returnValue += returnNode.InnerText;
                    }
                }
            }
            else if (string.Equals(val?.ToUpperInvariant(), "DATE", StringComparison.Ordinal))
            {
                // A null format provider means the current culture's short date pattern is used.
                returnValue += DateTime.Today.ToString("d", null);
            }
            else if (string.Equals(val?.ToUpperInvariant(), "TIME", StringComparison.Ordinal))
            {
                // The time of day is cut to whole seconds and placed on a DateTime at day zero, so
                // "T" formats only the time. Example: 14:05:09.734 prints as the culture's form of
                // 14:05:09.
                var dts = DateTime.Now.TimeOfDay;
                dts = new TimeSpan(dts.Hours, dts.Minutes, dts.Seconds);
                var dt = new DateTime(dts.Ticks);
                returnValue += dt.ToString("T", null);
            }
            else
            {
                // Any other key is treated as the name of a Variable item, and its value element
                // text is returned.
                queryDom.LoadXml("<Item type='Variable' > <name>" + val + "</name></Item>");
                _getItem.GetItem(queryDom, resultDom);

                if (!Soap.HasAnyFault(resultDom))
                {
                    var returnNode =
                        resultDom.SelectSingleNode(
                            "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='Variable']/value");
                    if (returnNode != null)
                    {
                        returnValue += returnNode.InnerText;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Receives a token's inner text, without "$[" and "]", and returns the text that replaces
        /// the whole token.
        /// </summary>
        internal delegate string substvaluefcn(string key);

        #region Substitution
        //NOTE: This method was taken from the applicationcontroller and added
        // some extra comments. An important change is that when body and xmlDom 
        // are null... in the kernel, it failed somehow in the XmlBuilder.findNode 
        // which returned null. In this method, I now check for these instances.
        internal static string SubstitutionStage(ref string body, substvaluefcn fcn)
        {
            // A null or empty body yields an empty string, not null.
            string returnValue = string.Empty;
            if (string.IsNullOrEmpty(body))
            {
                return returnValue;
            }

            string build = string.Empty;
            int lastIndex = 0;

            // Text between matches is copied unchanged and each token is replaced by fcn's result.
            // Example: "Hi $[USER]!" becomes "Hi " + fcn("USER") + "!".
            foreach (Match m in _substitutionStageRegex.Matches(body))
            {
                int index = m.Index;
                int length = m.Length;
                string val = m.Value;
                build += body.Substring(lastIndex, index - lastIndex);

                val = val.Substring(2, length - 3);
                build += fcn(val);

                lastIndex = index + length;
            }
            // The tail after the last match is appended, so a body without tokens comes back
            // unchanged.
            build += body.Substring(lastIndex);
            returnValue = build;
            return returnValue;
        }

        //NOTE: This method was taken from the applicationcontroller and added
        // some extra comments. An important change is that when body and xmlDom 
        // are null... in the kernel, it failed somehow in the XmlBuilder.findNode 
        // which returned null. In this method, I now check for these instances.
        private string SubstitutionStage2(string body, string matchName, XmlElement item)
        {
            // A null or empty body yields an empty string, and no stylesheet is built.
            string returnValue = string.Empty;
            if (string.IsNullOrEmpty(body))
            {
                return returnValue;
            }

            int lastIndex = 0;
            // The msxsl and aras prefixes are declared, so select expressions may use them.
            // matchName is placed inside a single-quoted match attribute.
            string xslStart =
                "<xsl:stylesheet xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:msxsl='urn:schemas-microsoft-com:xslt' xmlns:aras='http://www.aras.com' version='1.0'><xsl:output method='text'/>"
                + "<xsl:template match='" + matchName + "'>";
            string build = string.Empty;
            // Literal body text becomes template text inside the stylesheet, so it must be
            // well-formed XML. Example: "Name: ${name}" with matchName "Item" yields a template
            // whose content is "Name: <xsl:value-of select='name' />".
            foreach (Match m in _substitutionStage2Regex.Matches(body))
            {
                int index = m.Index;
                int length = m.Length;
                string val = m.Value;
                build += body.Substring(lastIndex, index - lastIndex);

                val = val.Substring(2, length - 3);
                build = build + "<xsl:value-of select='" + val + "' />";

                lastIndex = index + length;
            }
            build += body.Substring(lastIndex);
            
            using (var SW = new StringWriter(CultureInfo.InvariantCulture))
            {
                var xslt = new XslCompiledTransform();
                try
                {
                    using (var XSLRead = new StringReader(xslStart + build + "</xsl:template></xsl:stylesheet>"))
                    {
                        // DTD processing is prohibited, and Load gets null settings and no
                        // resolver.
                        using (var reader = new XmlTextReader(XSLRead) { DtdProcessing = DtdProcessing.Prohibit })
                        {
                            xslt.Load(reader, null, null);
                            // The transform starts at the given element, and its text output is
                            // collected in SW.
                            xslt.Transform(item.CreateNavigator(), null, SW);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any load or transform error rolls back transactions through the transaction
                    // manager. It then surfaces as a general server fault whose message starts
                    // with "SubstitutionStage2:".
                    _transactionManager.RollbackTransactions();
                    throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "SubstitutionStage2:" + ex.Message);
                }
                returnValue = SW.ToString();
            }
            return returnValue;
        }

        /// <summary>
        /// NOTE: This method was taken from the applicationcontroller and added some extra comments. An important change is that
        /// when body and xmlDom are null... in the kernel, it failed somehow in the XmlBuilder.findNode which returned null.
        /// In this method, I now check for these instances.
        /// !!! Do not use the '$' character unless you want to preserve the characters exactly as you pass them. The second must match the string
        /// given to the second stage.
        /// </summary>
        public string Substitution(string body, bool doEscape4Xml, string matchName, XmlElement xmlDom)
        {
            // The element is required even when the body holds no stage-2 token.
            if (xmlDom == null)
            {
                throw new ArgumentNullException("xmlDom");
            }

            // Read before the try block. Only the exact value "true" for
            // substitution_error_continue, compared case-sensitively, makes failures return text
            // instead of rethrowing.
            string throwOnTransformationErrorValue = Conversions.ToString(_serverConfig.GetOperatingParameter("substitution_error_continue", "false"));

            try
            {
                return Substitution1(body, doEscape4Xml, matchName, xmlDom);
            }
            catch (Exception ex)
            {
                if (!string.Equals(throwOnTransformationErrorValue, "true", StringComparison.Ordinal))
                {
                    throw;
                }

                string daWorkaround = IomeExceptionFormatter.Format(ex, "Transformation.Substitution", "Kernel");
                _logger.LogWarning(ex, "Substitution Error: {NastyDetails}", daWorkaround);
                // The returned text holds the formatted exception, then the body as passed in
                // (before escaping), then the element's OuterXml. Lines of asterisks separate the
                // parts.
                return $"***DEBUGGING***FAILURE***\r\n{daWorkaround}\r\n***********************************\r\n{body}\r\n***********************************\r\n{xmlDom.OuterXml}";
            }
        }

        /// <summary>
        /// Order matters. Escaping runs first, so values inserted by stage 1 are not escaped. Stage
        /// 1 runs before stage 2, so its values become part of the stylesheet text and any `${...}`
        /// they contain is evaluated as XPath.
        /// </summary>
        private string Substitution1(string body, bool doEscape4Xml, string matchName, XmlElement xmlDom)
        {
            if (doEscape4Xml)
            {
                body = body.EscapeXml();
                _logger.LogDebug("Escape4XML: {Body}", body);
            }

            body = SubstitutionStage1Internal(body);
            _logger.LogDebug("Stage1: {Body}", body);

            body = SubstitutionStage2(body, matchName, xmlDom);
            _logger.LogDebug("Stage2: {Body}", body);

            return body;
        }
        #endregion //Substitution
    }
}
