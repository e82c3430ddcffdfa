/*
 * Keeps update information in VersionServer.xml in the server's temp folder. All access goes
 * through one static reader-writer lock shared by every instance. StoreToVersionFile checks the
 * RSA signature of incoming content against the embedded public key. It then merges that content
 * into the file contents, stamps the UTC time, writes the file on a separate task and echoes the
 * result in the response. IsUpdateNeeded compares the stored update time plus the configured
 * interval with the current UTC time. That result drives GetCheckUpdateInfo, and
 * IncludeUpdateMessageToDom adds a localized message item when an update is flagged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using Aras.Cryptography;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// In-memory form of the Update XML document. LoadFromXml reads it, SerializeToDom writes it
    /// back, and messages are keyed by language code.
    /// </summary>
    internal class UpdateInfoContent
    {

        private int _pInterval = UpdateCheckSettings.DefaultInterval;

        public UpdateInfoContent()
        {
        }

        public bool UpdateAvailable { get; set; }

        public int Interval
        {
            get { return _pInterval; }
            // Negative values are clamped to 0. With an interval of 0, an update check is due as
            // soon as the stored update time has passed.
            set { _pInterval = value < 0 ? 0 : value; }
        }

        public string Url { get; set; }
        public string Css { get; set; }

        public Dictionary<string, Message> Messages { get; } = new Dictionary<string, Message>();

        /// <summary>
        /// A struct, so values read from the dictionary are copies; a change must be stored back to
        /// take effect.
        /// </summary>
        public struct Message
        {
            public string Language;
            public string Text;
            public string Title;
        }

        public DateTime LatestUpdateTime { get; set; }

        internal bool LoadFromXml(string xmlStr)
        {
            if (string.IsNullOrEmpty(xmlStr))
                return false;
            var doc = BaseXml.CreateNewXMLDocument();
            try
            {
                doc.LoadXml(xmlStr);
            }
            catch (XmlException)
            {
                return false;
            }
            XPathNavigator navigator = doc.CreateNavigator();
            navigator.MoveToChild("Update", string.Empty);
            var available = navigator.GetAttribute("available", string.Empty);
            if (!string.IsNullOrEmpty(available))
            {
                bool parseRes;
                // A failed parse sets parseRes to false, so "true" or "True" gives true and any
                // other text gives false. A missing or empty attribute leaves the current value
                // unchanged.
                UpdateAvailable = bool.TryParse(available, out parseRes) & parseRes;
            }

            if (navigator.MoveToChild("LatestUpdateTime", string.Empty))
            {
                DateTime res;
                // Unparseable text gives MinValue, and so does a missing element because MinValue
                // is the default. Either way IsUpdateNeeded then reports true.
                LatestUpdateTime = DateTime.TryParse(navigator.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out res) ? res : DateTime.MinValue;
                navigator.MoveToParent();
            }

            // Each Message element needs Text and Title children, since their Value is read
            // directly. A repeated language makes Add throw.
            XPathNodeIterator iter = navigator.Select("Message");
            while (iter.MoveNext())
            {
                var msg = new Message();
                // The language comes from the xml:lang attribute, with the xml prefix resolved
                // through the navigator.
                msg.Language = iter.Current.GetAttribute("lang", iter.Current.GetNamespace("xml"));
                msg.Text = iter.Current.SelectSingleNode("Text").Value;
                msg.Title = iter.Current.SelectSingleNode("Title").Value;
                Messages.Add(msg.Language, msg);
            }

            if (navigator.MoveToChild("CSS", string.Empty))
            {
                Css = navigator.Value;
                // Moving back to Update is needed so that the URL lookup below searches the same
                // level. The Interval element is not read here, because LoadFromVersionFile sets
                // it from settings.
                navigator.MoveToParent();
            }
            if (navigator.MoveToChild("URL", string.Empty))
            {
                Url = navigator.Value;
            }

            return true;
        }

        /// <summary>
        /// The output has the layout LoadFromXml reads. LatestUpdateTime is written with the
        /// invariant culture and read back the same way, at whole-second precision.
        /// </summary>
        internal XmlDocument SerializeToDom()
        {
            var doc = BaseXml.CreateNewXMLDocument();
            XPathNavigator nav = doc.CreateNavigator();
            nav.AppendChildElement(string.Empty, "Update", string.Empty, string.Empty);
            nav.MoveToChild("Update", string.Empty);
            nav.CreateAttribute(string.Empty, "available", string.Empty, UpdateAvailable.ToString());
            nav.AppendChildElement(string.Empty, "URL", string.Empty, Url);
            nav.AppendChildElement(string.Empty, "CSS", string.Empty, this.Css);
            nav.AppendChildElement(string.Empty, "LatestUpdateTime", string.Empty, LatestUpdateTime.ToString(CultureInfo.InvariantCulture));
            nav.AppendChildElement(string.Empty, "Interval", string.Empty, Interval.ToString(CultureInfo.InvariantCulture));

            foreach(var srcMsg in Messages)
            {
                var msg = srcMsg.Value;
                // Each Message element is built separately with its xml:lang attribute and then
                // appended under Update.
                XPathNavigator msgNav = doc.CreateElement("Message").CreateNavigator();
                msgNav.CreateAttribute("xml", "lang", nav.GetNamespace("xml"), msg.Language);
                msgNav.AppendChildElement(string.Empty, "Text", string.Empty, msg.Text);
                msgNav.AppendChildElement(string.Empty, "Title", string.Empty, msg.Title);
                nav.AppendChild(msgNav);
            }

            return doc;
        }

        /// <summary>
        /// Css, Url and UpdateAvailable are always overwritten, even by null, while
        /// LatestUpdateTime and Interval are kept. Messages are updated by language, new languages
        /// are added, and languages missing from the input remain.
        /// </summary>
        internal void Merge(UpdateInfoContent additionalVersionData)
        {
            this.Css = additionalVersionData.Css;
            Url = additionalVersionData.Url;
            UpdateAvailable = additionalVersionData.UpdateAvailable;
            foreach(var srcMsg in additionalVersionData.Messages)
            {
                var msg = srcMsg.Value;
                Message existingMsg;
                if (Messages.TryGetValue(msg.Language, out existingMsg))
                {
                    existingMsg.Text = msg.Text;
                    existingMsg.Title = msg.Title;
                    // Writes the modified copy back, because Message is a value type.
                    Messages[msg.Language] = existingMsg;
                    continue;
                }
                Messages.Add(msg.Language, msg);
            }
        }

    }

    internal class VersionConfig : IVersionConfig
    {
        private const string FileName = "VersionServer.xml";

        /// <summary>
        /// Static, so every instance in the process serializes file access on this one lock.
        /// </summary>
        private static readonly ReaderWriterLock RwLock = new ReaderWriterLock();

        private readonly IServerEnvironment _serverEnvironment;
        private readonly IErrorLookup _errorLookup;
        private readonly ICheckUpdateInfoManager _updateInfoManager;
        private readonly IUpdateCheckSettingsProvider _updateCheckSettingsProvider;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly ICryptoAlgorithmProvider _cryptoAlgorithmProvider;

        public VersionConfig(IErrorLookup errorLookup, IServerEnvironment serverEnvironment, ICheckUpdateInfoManager updateInfoManager, IUpdateCheckSettingsProvider updateCheckSettingsProvider, ISessionI18nProvider sessionI18NProvider, ICryptoAlgorithmProvider cryptoAlgorithmProvider)
        {
            _errorLookup = errorLookup;
            _serverEnvironment = serverEnvironment;
            _updateInfoManager = updateInfoManager;
            _updateCheckSettingsProvider = updateCheckSettingsProvider;
            _sessionI18NProvider = sessionI18NProvider;
            _cryptoAlgorithmProvider = cryptoAlgorithmProvider;
        }

        public Task StoreToVersionFile(XmlDocument inDom, XmlDocument outdom)
        {

            // Accepts an Envelope and Body in either the SOAP 1.1 namespace or no namespace, with
            // an unqualified StoreVersionFile element under Body.
            var storeVersionInfoNode = inDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                                                              "/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/StoreVersionFile");

            if (storeVersionInfoNode == null)
            {
                throw new ArgumentException("StoreVersionFile tag is missed");
            }

            var inUpdateInfo = Common.Service.UpdateInfo.Deserialize(storeVersionInfoNode.InnerXml);

            // The signature is verified before the existing file is read or anything is changed.
            if (!Verify(inUpdateInfo))
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(CryptographicException));
            }

            var existingVersionInfo = LoadFromVersionFile();
            var additionalVersionInfo = new UpdateInfoContent();

            // Content that is empty or not well-formed XML is reported as
            // VersionInfoContentException.
            if (!additionalVersionInfo.LoadFromXml(inUpdateInfo.content))
            {
                throw ServerExceptionFactory.Create(_errorLookup, typeof(VersionInfoContentException));
            }
         
            existingVersionInfo.Merge(additionalVersionInfo);

            // Merge does not copy the time, so the store time is set here, in UTC. IsUpdateNeeded
            // measures the interval from this value.
            existingVersionInfo.LatestUpdateTime = DateTime.Now.ToUniversalTime();
            var serializedVersionData = existingVersionInfo.SerializeToDom();

            // Updating version file can be done on the same thread, but we do our best to serve update check request as fast as possible.
            var storingTask = Task.Factory.StartNew(() =>
            {
                StoreToVersionFile_implementation(serializedVersionData);
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Current);

            // The same serialized document feeds both the file write and the response. ImportNode
            // is needed because the nodes belong to another document.
            var bordersElement = Soap.MakeBordersImplementation(outdom);

            bordersElement.AppendChild(outdom.ImportNode(serializedVersionData.DocumentElement, true));

            // The caller receives the write task and can await it to see whether the save finished
            // or failed.
            return storingTask;
        }

        private void StoreToVersionFile_implementation(XmlDocument dom)
        {
            // Writes are exclusive under the static lock, and FileMode.Create replaces any earlier
            // file. With concurrent stores, the last write wins.
            RwLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                var filePath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", _serverEnvironment.GetTempFolderPath(), FileName);
                using (var outFileStream = File.Open(filePath, FileMode.Create, FileAccess.Write))
                {
                    dom.Save(outFileStream);
                }
            }
            finally
            {
                RwLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// A corrupt file is rewritten with defaults. A missing file or folder is not created. In
        /// these cases the result is an empty Update element, so update available is false and the
        /// update time is MinValue. Any other exception propagates. The interval always comes from
        /// the settings provider, which validates the framework license.
        /// </summary>
        private UpdateInfoContent LoadFromVersionFile()
        {
            var doc = BaseXml.CreateNewXMLDocument();
            var nav = doc.CreateNavigator();
            var result = new UpdateInfoContent();
            try
            {
                LoadFromVersionFile_implementation(doc);
            }
            catch (XmlException)
            {
                // The reader lock has already been released in a finally block, so taking the
                // writer lock here does not deadlock.
                ReinitVersionFile();
                nav.AppendChildElement(string.Empty, "Update", string.Empty, string.Empty);
            }
            catch (FileNotFoundException)
            {
                nav.AppendChildElement(string.Empty, "Update", string.Empty, string.Empty);
            }
            catch (DirectoryNotFoundException)
            {
                nav.AppendChildElement(string.Empty, "Update", string.Empty, string.Empty);
            }
            result.LoadFromXml(doc.OuterXml);
            var settings = _updateCheckSettingsProvider.GetUpdateCheckSettings();
            // The interval is overridden here because LoadFromXml never reads the stored Interval
            // element.
            result.Interval = settings.Interval;
            return result;
        }

        public virtual bool IsUpdateNeeded()
        {
            var updateInfoContent = LoadFromVersionFile();
            var checkTime = updateInfoContent.LatestUpdateTime;
            checkTime = checkTime.AddHours(updateInfoContent.Interval);
            // With an update time of 10:00 UTC and an interval of 24, this is true after 10:00 UTC
            // the next day. MinValue plus any interval is in the past, so this is always true when
            // no valid time is stored.
            return checkTime.Subtract(DateTime.UtcNow) < TimeSpan.Zero;
        }

        public void DeleteVersionFile(XmlDocument outDom)
        {
            // The response borders are created first, so they are already present if the delete
            // throws.
            Soap.MakeBordersImplementation(outDom);
            DeleteVersionFile_implementation();
        }

        private void LoadFromVersionFile_implementation(XmlDocument outDom)
        {
            RwLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                var filePath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", _serverEnvironment.GetTempFolderPath(), FileName);
                using (var outFileStream = File.OpenRead(filePath))
                {
                    outDom.Load(outFileStream);
                }
            }
            finally
            {
                RwLock.ReleaseReaderLock();
            }
        }

        private void DeleteVersionFile_implementation()
        {
            // Deletion takes the reader lock, so it waits for a writer but not for other readers.
            RwLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                File.Delete(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", _serverEnvironment.GetTempFolderPath(), FileName));
            }
            finally
            {
                RwLock.ReleaseReaderLock();
            }
        }

        private void ReinitVersionFile()
        {
            // The default content has the update flag set to False, empty URL and CSS, a MinValue
            // time and the default interval.
            var doc = new UpdateInfoContent().SerializeToDom();
            RwLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                using (var outFileStream = File.Open(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", _serverEnvironment.GetTempFolderPath(), FileName), FileMode.Create, FileAccess.Write))
                {
                    doc.Save(outFileStream);
                }
            }
            finally
            {
                RwLock.ReleaseWriterLock();
            }
        }

        public void IncludeUpdateMessageToDom(XmlDocument outDom, string xpath)
        {
            // Borders are added only when the document is empty; otherwise the caller's xpath is
            // expected to match existing nodes.
            if (outDom.DocumentElement == null)
            {
                Soap.MakeBordersImplementation(outDom);
            }
            var verContent = LoadFromVersionFile();
            if (!verContent.UpdateAvailable)
            {
                return;
            }
            var xmlString = new StringBuilder();
            var appendChild = xmlString;
            appendChild.Append(
                "<Item type='Message' typeId='F8F19489113C487B860733E7F7D5B12D' id='UpdateInfoMessage'>");
                // Priority is int.MaxValue.
                appendChild.AppendFormat(CultureInfo.InvariantCulture, "<priority>{0}</priority>", int.MaxValue);
                    appendChild.Append("<id>UpdateInfoMessage</id>");
                    var sessionContext = _sessionI18NProvider.GetSessionI18nContext();
                    var msg = default(UpdateInfoContent.Message);
                    // The session language is tried first, then the default language. If neither
                    // has a message, the indexer throws KeyNotFoundException.
                    if (!verContent.Messages.TryGetValue(sessionContext.GetLanguageCode(), out msg))
                    {
                        msg = verContent.Messages[sessionContext.GetDefaultLanguageCode()];
                    }

                    // Values are escaped before they are inserted into the markup.
                    appendChild.AppendFormat(CultureInfo.InvariantCulture, "<text xml:lang='{0}'>{1}</text>", SecurityElement.Escape(msg.Language), SecurityElement.Escape(msg.Text));
                    appendChild.AppendFormat(CultureInfo.InvariantCulture, "<title xml:lang='{0}'>{1}</title>", SecurityElement.Escape(msg.Language), SecurityElement.Escape(msg.Title));
                    appendChild.Append("<is_standard_template>1</is_standard_template>");
                    appendChild.Append("<type>Standard</type>");
                    appendChild.AppendFormat(CultureInfo.InvariantCulture, "<css>{0}</css>", SecurityElement.Escape(verContent.Css));
                    appendChild.AppendFormat(CultureInfo.InvariantCulture, "<url>{0}</url>", SecurityElement.Escape(verContent.Url));
                appendChild.Append("</Item>");

            var doc = BaseXml.CreateNewXMLDocument();
            doc.LoadXml(xmlString.ToString());
            var newElement = outDom.ImportNode(doc.DocumentElement, true);
            // The xpath must select a node in outDom, because the imported item is appended to it
            // directly.
            outDom.SelectSingleNode(xpath).AppendChild(newElement);
        }

        public void GetCheckUpdateInfo(XmlDocument responseDom)
        {
            if (responseDom == null)
                throw new ArgumentNullException(nameof(responseDom));
            try
            {
                XmlDocument updateInfoDoc;
                // When a check is due, the reply holds the encrypted request payload. Otherwise it
                // holds an UpdateNotNeeded element.
                if (IsUpdateNeeded())
                {
                    updateInfoDoc = _updateInfoManager.GetCheckUpdateInfo();
                }
                else
                {
                    updateInfoDoc = BaseXml.CreateNewXMLDocument();
                    XmlNode createdNode = updateInfoDoc.CreateElement("UpdateNotNeeded");
                    updateInfoDoc.AppendChild(createdNode);
                }

                XmlElement responseBorders = Soap.MakeBordersImplementation(responseDom);
                // ImportNode make a deep copy
                responseBorders.AppendChild(responseBorders.OwnerDocument.ImportNode(updateInfoDoc.DocumentElement, true));
            }
            catch (Exception ex)
            {
                // Any failure, including license validation or file errors, becomes a general
                // server fault in the response instead of an exception.
                Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, ex.Message, null, ex);
            }
        }

        private bool Verify(Common.Service.UpdateInfo info)
        {
            if (string.IsNullOrEmpty(info.signature)) {
                return false;
            }
            // An invalid base64 signature throws FormatException, which propagates out of
            // StoreToVersionFile. The signature is checked against the UTF-8 bytes of the content,
            // using a key loaded from the resource on each call.
            var sigIn = Convert.FromBase64String(info.signature);
            var data = Encoding.UTF8.GetBytes(info.content);
            using (var rsa = _cryptoAlgorithmProvider.CreateAsymmetricAlgorithm(RsaParameters.GetArasPublic()))
            {
                return rsa.VerifyData(data, sigIn);
            }
        }
    }
}
