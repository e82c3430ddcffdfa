/*
 * Runs a named report: it loads the Report item, checks that a non-generic report is linked to the
 * requested item type, and builds the report data. The data comes from the report's method, or
 * from an AML query produced from the request by a small XSLT and applied with ApplyItem. It then
 * optionally styles that data with the report's stylesheet. Both XSLT steps go through
 * do_xslt_transform2, which picks the in-process XslCompiledTransform or an external processor
 * from the "xslt_processor" operating parameter. The request, the Report item, the query and the
 * final result all pass through the one outDom, which is overwritten at each stage.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Aras.Server.Core
{
    internal class RunReport : IInternalMethod
    {
        // Fields
        private readonly IApplyItem _applyItem;
        private readonly IGetItem _getItem;
        private readonly IGuidModule _guid;
        private readonly IErrorLookup _errorLookup;
        private readonly ILogger<RunReport> _logger;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly IServerEnvironment _serverEnvironment;

        // Constants
        private const string DefaultXsltProcessor = "internal";

        // Constructors
        public RunReport(
            IApplyItem applyItem,
            IGetItem getItem,
            IGuidModule guid,
            IErrorLookup errorLookup,
            ILogger<RunReport> logger,
            IMethodEvaluator methodEvaluator,
            IServerEnvironment serverEnvironment)
        {
            this._applyItem = applyItem;
            this._getItem = getItem;
            this._guid = guid;
            this._errorLookup = errorLookup;
            this._logger = logger;
            this._methodEvaluator = methodEvaluator;
            this._serverEnvironment = serverEnvironment;
        }

        // IInternalMethod interface implementation
        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            // report_name is required; an empty or missing name ends the call with a general fault
            // before any lookup.
            XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, this._errorLookup);
            string reportName = XmlItem.GetItemProperty(requestItem, "report_name");
            if (string.IsNullOrEmpty(reportName))
            {
                string text = this._errorLookup.Lookup("Main_RunReportFailedInvalidName");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, text);
                return;
            }

            // The optional query is the first AML/Item under the request item and stays null when
            // the request has none; several later branches depend on that null.
            XmlElement requestQuery = (XmlElement)requestItem.SelectSingleNode("AML/Item");
            XmlDocument xmlDocument = BaseXml.CreateNewXMLDocument();
            // The select list keeps the Report lookup to the four properties read below.
            xmlDocument.LoadXml("<Item type=\"Report\" select=\"type,method,xsl_stylesheet,report_query\"/>");
            XmlItem.SetItemProperty(xmlDocument.DocumentElement, "name", reportName);
            this._getItem.GetItem(xmlDocument, outDom);
            // A fault carrying code zero is re-coded as a general server fault, so the caller
            // always sees a failure when the Report cannot be read.
            if (Soap.HasAnyFault(outDom))
            {
                if (Soap.HasZeroFault(outDom))
                {
                    Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
                }

                return;
            }

            XmlElement reportItem = Soap.GetNotNullResponseItem(outDom, this._errorLookup);
            string type = BaseXml.GetNodeElement(reportItem, "type");

            // Only generic reports skip the check that an Item Report relationship joins the
            // requested item type (source_id) to this report (related_id by name).
            if (!string.Equals(type, "generic", StringComparison.Ordinal))
            {
                // A non-generic report needs a typeId on the request query, and so needs the query
                // itself.
                string requestItemType = requestQuery?.GetAttribute("typeId") ?? string.Empty;
                if (requestItemType.Length == 0)
                {
                    string text = this._errorLookup.Lookup("Main_RunReportFailed");
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, text);
                    return;
                }

                // The same scratch document is reused, so the Report lookup above must finish
                // first.
                xmlDocument
                    .LoadXml("<Item type=\"Item Report\" select=\"id\"><related_id><Item type=\"Report\" select=\"id\"/></related_id></Item>");
                XmlItem.SetItemProperty(xmlDocument.DocumentElement, "source_id", requestItemType);
                XmlItem.SetItemProperty(
                    (XmlElement)xmlDocument.SelectSingleNode("/Item/related_id/Item"),
                    "name",
                    reportName);
                this._getItem.GetItem(xmlDocument, outDom);
                // A non-zero fault is passed back unchanged, while a zero-code fault, such as a
                // missing relationship, is turned into a general fault as before.
                if (Soap.HasNonZeroFault(outDom))
                {
                    return;
                }

                if (Soap.HasAnyFault(outDom))
                {
                    if (Soap.HasZeroFault(outDom))
                    {
                        Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
                    }

                    return;
                }
            }

            // From here the scratch document holds the input for the report: a deep copy of the
            // request query, or an empty Item when none was sent.
            if (requestQuery is null)
            {
                xmlDocument.LoadXml("<Item />");
            }
            else
            {
                _ = xmlDocument.ReplaceChild(xmlDocument.ImportNode(requestQuery, true), xmlDocument.DocumentElement);
            }

            // A report method takes precedence: it receives the request query and writes straight
            // into outDom. report_query and the default queries are then not used.
            string reportMethodId = BaseXml.GetNodeElement(reportItem, "method");
            if (!string.IsNullOrEmpty(reportMethodId))
            {
                this._methodEvaluator.ExecuteMethodById(reportMethodId, xmlDocument, outDom);
            }
            else
            {
                // With no report_query, item and itemtype reports get default queries. A generic
                // report without a request query fails. A generic or other report that has a
                // request query but no report_query sends that request query as is.
                string reportQuery = BaseXml.GetNodeElement(reportItem, "report_query");
                if (string.IsNullOrEmpty(reportQuery))
                {
                    if (string.Equals(type, "item", StringComparison.Ordinal))
                    {
                        reportQuery = "<Item typeId=\"{@typeId}\" id=\"{@id}\" action=\"get\" levels=\"1\"/>";
                    }
                    else if (string.Equals(type, "itemtype", StringComparison.Ordinal))
                    {
                        reportQuery = "<Item typeId=\"{@typeId}\" action=\"get\"/>";
                    }
                    else if (string.Equals(type, "generic", StringComparison.Ordinal) && requestQuery is null)
                    {
                        string text = this._errorLookup.Lookup("Main_RunReportFailed");
                        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, text);
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(reportQuery))
                {
                    // The query text becomes the body of the template matching Item, so attribute
                    // value templates such as {@typeId} are filled from the request. For an item
                    // report given <Item typeId="T" id="X"/>, the output is <Item typeId="T"
                    // id="X" action="get" levels="1"/>.
                    string reportQueryXsl = "<xsl:stylesheet xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" version=\"1.0\">" +
                                            "<xsl:output method=\"xml\" omit-xml-declaration=\"yes\" standalone=\"yes\" indent=\"yes\"/>" +
                                            "<xsl:template match=\"/\"><xsl:apply-templates/></xsl:template>" +
                                            "<xsl:template match=\"Item\">" + reportQuery + "</xsl:template>" +
                                            "</xsl:stylesheet>";
                    string tmp;
                    try
                    {
                        // Errors from loading or running the stylesheet, including a failed
                        // external processor, become a general fault carrying the exception
                        // message.
                        tmp = this.do_xslt_transform2(reportQueryXsl, xmlDocument);
                    }
                    catch (Exception e1)
                    {
                        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, e1.Message);
                        return;
                    }

                    // An empty transform output falls back to the raw query text, which must then
                    // be valid XML itself.
                    if (string.IsNullOrEmpty(tmp))
                    {
                        tmp = reportQuery;
                    }

                    xmlDocument.LoadXml(tmp);
                }

                this._logger.LogDebug("RunReport.Query.Request: {@tmpDom}", xmlDocument);
                this._applyItem.ApplyItem(xmlDocument, outDom);
                this._logger.LogDebug("RunReport.Query.Result: {@outDom}", outDom);
                // A non-zero fault from the query ends the call. A fault with code zero does not
                // stop the report: the response is rebuilt with MakeBordersImplementation and
                // processing continues.
                if (Soap.HasNonZeroFault(outDom))
                {
                    return;
                }

                if (Soap.HasAnyFault(outDom))
                {
                    _ = Soap.MakeBordersImplementation(outDom);
                }

                XmlNode queryResult = outDom.SelectSingleNode("//Result");
                // For any type except item, a single returned Item replaces the whole response.
                // With one Item from an itemtype query, outDom becomes that Item; with two, it
                // stays the Result element holding both. Item reports always keep the Result
                // wrapper.
                if (!string.Equals(type, "item", StringComparison.Ordinal) && queryResult.SelectNodes("Item").Count == 1)
                {
                    outDom.LoadXml(queryResult.SelectSingleNode("Item").OuterXml);
                }
                else
                {
                    outDom.LoadXml(queryResult.OuterXml);
                }
            }

            // The stylesheet runs on the current outDom, which is either the method output or the
            // unwrapped query result. Without a stylesheet, that XML is returned as text.
            string reportStylesheet = BaseXml.GetNodeElement(reportItem, "xsl_stylesheet");
            string apply_xsl_to_result;
            if (!string.IsNullOrEmpty(reportStylesheet))
            {
                try
                {
                    apply_xsl_to_result = this.do_xslt_transform2(remove_report_designer_script(reportStylesheet), outDom);
                }
                catch (Exception e1)
                {
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, e1.Message);
                    return;
                }
            }
            else
            {
                apply_xsl_to_result = outDom.OuterXml;
            }

            // The styled text is captured before outDom is rebuilt here, then stored as the
            // result.
            _ = Soap.MakeBordersImplementation(outDom);
            Soap.SetResult(outDom, apply_xsl_to_result);
        }

        /// <summary>
        /// The explicit interface member forwards to the private implementation and ignores
        /// eventData.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData) =>
            this.IInternalMethod_Main(inDom, outDom);

        /// <summary>
        /// Only the first script element whose userData is 'Tool Logic' is removed. When there is
        /// none, the input string is returned as it was, not re-serialized.
        /// </summary>
        private static string remove_report_designer_script(string str)
        {
            XmlDocument doc = BaseXml.CreateNewXMLDocument(str);
            XmlNode userdata = doc.SelectSingleNode("//script[@userData='Tool Logic']");
            if (userdata == null)
            {
                return str;
            }

            _ = userdata.ParentNode.RemoveChild(userdata);
            return doc.OuterXml;
        }

        /// <summary>
        /// The stylesheet is parsed here for the debug log, so malformed stylesheet XML throws
        /// before any processor runs. Callers turn that into a fault.
        /// </summary>
        private string do_xslt_transform2(string xsl_stylesheet, XmlNode outdom)
        {
            XmlDocument doc = BaseXml.CreateNewXMLDocument();
            doc.LoadXml(xsl_stylesheet);
            this._logger.LogDebug("xslt.load: {@xsltLoad}", doc);
            this._logger.LogDebug("xslt.transform: {@xsltTransform}", outdom);
            string dom = this.do_xslt_transform3(xsl_stylesheet, outdom);
            this._logger.LogDebug("xslt.result: {@xsltResult}", DbgDomResult(dom));
            return dom;
        }
        
        private string do_xslt_transform3(string xsl_stylesheet, XmlNode outdom)
        {
            // The processor setting defaults to "internal". Any other value is treated as the file
            // name or path of an external program.
            string exe_file = Conversions.ToString(this._serverEnvironment.ServerConfig.GetOperatingParameter("xslt_processor", DefaultXsltProcessor));
            if (string.Equals(exe_file, DefaultXsltProcessor, StringComparison.Ordinal))
            {
                return do_xslt_transform3a(xsl_stylesheet, outdom);
            }
            else
            {
                return this.do_xslt_transform3b(xsl_stylesheet, outdom, exe_file);
            }
        }

        /// <summary>
        /// DTDs are prohibited in the stylesheet. The null settings and resolver leave default XSLT
        /// settings, with no resolver for external stylesheets. Output is written to an
        /// invariant-culture string.
        /// </summary>
        private static string do_xslt_transform3a(string xsl_stylesheet, IXPathNavigable outdom)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            using (StringReader sr = new StringReader(xsl_stylesheet))
            {
                using (XmlTextReader xr = new XmlTextReader(sr) { DtdProcessing = DtdProcessing.Prohibit })
                {
                    xslt.Load(xr, null, null);
                }
                using (var textWriter = new StringWriter(CultureInfo.InvariantCulture))
                {
                    xslt.Transform(outdom.CreateNavigator(), null, textWriter);
                    return textWriter.ToString();
                }
            }
        }

        private string do_xslt_transform3b(string xsl_stylesheet, XmlNode outdom, string exe_file)
        {
            // A value containing a forward or back slash is used as a path as given. A bare name
            // such as "proc.exe" is mapped to the hosting bin folder through
            // HostingMapPath("bin/proc.exe").
            string exe_path = exe_file.IndexOf(@"/", StringComparison.Ordinal) >= 0
                || exe_file.IndexOf(@"\", StringComparison.Ordinal) >= 0
                ? exe_file
                : this._serverEnvironment.HostingMapPath("bin/" + exe_file);
            string tmp_folder = this._serverEnvironment.GetTempFolderPath();
            // One new id names the stylesheet, input and output files of this call, so concurrent
            // runs in the shared temp folder get distinct files.
            string resultId = this._guid.NewId();
            string filename_xsl = Path.Combine(tmp_folder, resultId + ".xsl");
            string filename_xml = Path.Combine(tmp_folder, resultId + ".xml");
            string filename_htm = Path.Combine(tmp_folder, resultId + ".htm");

            this._logger.LogDebug("exePath: {ExePath}", exe_path);
            this._logger.LogDebug("tempFolder: {TempFolder}", tmp_folder);
            this._logger.LogDebug("filenameXsl: {FilenameXsl}", filename_xsl);
            this._logger.LogDebug("filenameXml: {FilenameXml}", filename_xml);
            this._logger.LogDebug("filenameOut: {FilenameOut}", filename_htm);

            write_text(filename_xsl, xsl_stylesheet);
            write_text(filename_xml, outdom.OuterXml);

            using (Process p = new Process())
            {
                p.StartInfo.FileName = exe_path;
                // The external processor is called with the input XML first, the stylesheet second
                // and -o for the output file.
                p.StartInfo.Arguments = "\"" + filename_xml + "\" \"" + filename_xsl + "\" -o \"" + filename_htm + "\"";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WorkingDirectory = tmp_folder;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardInput = true;

                this._logger.LogDebug("Start: {Arguments}", p.StartInfo.Arguments);
                _ = p.Start();
                // Both redirected streams are read while the process runs, so a processor that
                // writes much output cannot block on a full pipe; stderr is used only on failure.
                _ = p.StandardOutput.ReadToEndAsync();
                var standardError = p.StandardError.ReadToEndAsync();
                p.WaitForExit();
                int exit_code = p.ExitCode;
                this._logger.LogDebug("process exit code: {ExitCode}", exit_code);
                if (exit_code != 0)
                {
                    // A non-zero exit throws with the collected stderr text. The temp files are
                    // left in place on this path because deletion comes after.
                    throw new Exception(standardError.Result);
                }

                // The output file is decoded with UnicodeEncoding (UTF-16) unless a byte order
                // mark says otherwise.
                string str = read_text(filename_htm);
                // Setting xslt_processor_debug to "true", in any letter case, keeps the three temp
                // files for inspection. Any other value deletes them.
                if (!string.Equals(Conversions.ToString(this._serverEnvironment.ServerConfig.GetOperatingParameter("xslt_processor_debug", "false")).ToLower(CultureInfo.InvariantCulture),
                    "true",
                    StringComparison.Ordinal))
                {
                    File.Delete(filename_xml);
                    File.Delete(filename_xsl);
                    File.Delete(filename_htm);
                }

                return str;
            }
        }

        /// <summary>
        /// The stream is overwritten, not appended, and written as UTF-8 without a byte order mark.
        /// </summary>
        private static void write_text(string filename, string str)
        {
            using (StreamWriter sw = new StreamWriter(filename, false, new UTF8Encoding()))
            {
                sw.Write(str);
            }
        }

        private static string read_text(string filename)
        {
            using (StreamReader sr = new StreamReader(filename, new UnicodeEncoding()))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Wraps transform output for the debug log. A CDATA section cannot contain "]]&gt;", so
        /// text containing "]]" goes through Soap.SetResult instead of a CDATA section.
        /// </summary>
        private static XmlDocument DbgDomResult(string str)
        {
            XmlDocument doc = BaseXml.CreateNewXMLDocument();
            XmlElement bodyEl = Soap.MakeBordersImplementation(doc);
            if (str.IndexOf("]]", StringComparison.Ordinal) < 0)
            {
                _ = bodyEl.AppendChild(doc.CreateCDataSection(str));
            }
            else
            {
                Soap.SetResult(doc, str);
            }

            return doc;
        }
    }
}
