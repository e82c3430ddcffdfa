/*
 * Creates, starts and updates FileExchangeTxn items and their FileExchangeTxnState rows, for SOAP
 * file-exchange requests and for server code tracking a transfer. CreateFileExchangeTxn reads
 * FileExchangeTxn items from the request body and asks a provider-specific exchange service to
 * build each new transaction. It applies each one as super user and writes the new ids into the
 * response. StartFileExchangeTxn checks each transaction's status, marks it InProgress through
 * UpdateFileExchangeTxn in a separate transaction, then hands it to the provider's service.
 * UpdateFileExchangeTxn and UpdateFileExchangeStatus edit the transaction and its state rows,
 * cutting error text to the stored column length and writing the full text to a debug message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using Aras.FileExchange;
using Aras.Server.Core;
using Aras.Server.Core.DBClasses.Interfaces;
using Microsoft.Extensions.Logging;
using IOM = Aras.IOM;

namespace Aras.Server.FileExchange
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Globalization",
        "CA1304:Specify CultureInfo",
        Justification = "Aras InnovatorServer doesn't use localization for client-server communication")]
    internal class Utils : Core.Abstractions.Internal.IFileExchangeUtils
    {
        /// <summary>
        /// XPath prefix for the Body child of the Envelope, accepting either the SOAP 1.1 envelope
        /// namespace or no namespace; callers append the action element name and the AML item path.
        /// </summary>
        private const string SoapBodyXPath = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/";

        private readonly ITransactionManager _transactionManager;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly Core.Abstractions.Internal.IErrorLookup _errorLookup;
        private readonly IOM.IServerConnection _iomConnection;
        private readonly Core.Abstractions.Internal.ICoreMessageWriter _coreMessageWriter;
        private readonly Core.Abstractions.Internal.ILogonUserInfo _logonUserInfo;
        /// <summary>
        /// Built from the same connection in the constructor; every item query and AML apply in
        /// this class goes through it.
        /// </summary>
        private readonly IOM.Innovator _innovatorInstance;
        private readonly Core.Abstractions.Internal.ISecurityPermissions _secPermissions;
        private readonly ILogger<Utils> _logger;

        public Utils(
            ICacheItemType cacheItemType, 
            ICacheProperties cacheProperties, 
            Core.Abstractions.Internal.IErrorLookup errorLookup, 
            IOM.IServerConnection iomConnection, 
            Core.Abstractions.Internal.ICoreMessageWriter coreMessageWriter,
            Core.Abstractions.Internal.ILogonUserInfo logonUserInfo,
            ITransactionManager transactionManager,
            Core.Abstractions.Internal.ISecurityPermissions secPermissions,
            ILogger<Utils> logger)
        {
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _errorLookup = errorLookup;
            _iomConnection = iomConnection;
            _coreMessageWriter = coreMessageWriter;
            _logonUserInfo = logonUserInfo;
            _innovatorInstance = new IOM.Innovator(iomConnection);
            _transactionManager = transactionManager;
            _secPermissions = secPermissions;
            _logger = logger;
        }

        /// <summary>
        /// This function is proposed to be used by another server app for update status of <see cref="FileExchangeTxnState"/>.
        /// </summary>
        /// <param name="fileExchangeTxn">IOM item of <see cref="FileExchangeTxn"/> with Id</param>
        /// <param name="dictFiles">
        /// Dictionary where 'key' is file Id or name and 'value' is file path.
        /// <para>If dictionary is null - next parameter 'bool isId' meant nothing</para>
        /// <para>If dictionary is not null -'bool isId' meant what first parameter 'string' in dictionary is Id of file or name of a file</para>
        /// </param>
        /// <param name="status">One of <see cref="ExchangeStatus"/></param>
        /// <param name="isId">'true' if dictionary contain Ids as key and vice versa</param>
        /// <param name="idError">Dictionary with 'key' or id or file name and 'value' as error message.
        /// <para>If null - 'Error' property / parameter of <see cref="FileExchangeTxnState"/> is not updated</para></param>
        public void UpdateFileExchangeStatus(
            IOM.Item fileExchangeTxn, 
            Dictionary<string, string> dictFiles, 
            ExchangeStatus status, 
            bool isId, 
            Dictionary<string, string> idError)
        {
            _logger.LogDebug(
                "FileExchangeTxn (ID: {Id}) - updating status of 'FileExchangeTxnState' relationships to {Status}",
                fileExchangeTxn.getID(),
                status.ToString());
            // The state rows are read before the identity is raised, so this lookup runs as the
            // caller; only the edit below runs as super user.
            var rels = GetFileExchangeTxnStateItems(fileExchangeTxn, dictFiles, isId);
            using (_secPermissions.GrantIdentity(SysIdentities.SuperUser))
            {
                // The database argument is not used, because the edit goes through the IOM
                // connection; the delegate only sets the transaction scope.
                _transactionManager.ExecuteInSeparateTransaction(db =>
                {
                    EditFileExchangeTxnStateItems(rels, dictFiles, status, isId, idError);
                });
            }
        }

        /// <summary>
        /// This function is proposed to be used by another server app for update of <see cref="FileExchangeTxn"/>.
        /// </summary>
        /// <param name="fileExchangeTxn">IOM item of <see cref="FileExchangeTxn"/> with Id</param>
        /// <param name="fileExchangePackage"></param>
        /// <param name="status">One of <see cref="ExchangeStatus"/></param>
        /// <param name="isNewTransaction">'true' if you want to update FileExchangeTxn in its own transaction</param>
        /// <param name="message">Content of 'error' field, will be updated if the 'status' is equal to 'ErrorOccurred'. Optional, pass null if it is not used.</param>
        /// <param name="transferAttempts"> optional.</param>
        /// <exception cref="InnovatorServerException">Thrown if applying AML has any individual fault</exception>
        public void UpdateFileExchangeTxn(
            IOM.Item fileExchangeTxn,
            IOM.Item fileExchangePackage,
            ExchangeStatus status, 
            bool isNewTransaction, 
            string? message,
            int transferAttempts = -1)
        {
            // Built up next to the query so that one debug line lists every property being set,
            // e.g. "FileExchangeTxn (ID='X') - updating 'txn_status' to ErrorOccurred and 'error'
            // to '...'".
            string logMessage = string.Format(
                CultureInfo.InvariantCulture,
                "FileExchangeTxn (ID='{0}') - updating ",
                fileExchangeTxn.getID());

            string id = fileExchangeTxn.getID();
            // The edit is keyed only by id, so only the properties set below are changed on the
            // stored item.
            var query = _innovatorInstance.newItem("FileExchangeTxn", "edit");
            query.setID(id);

            // Without a package the call writes the status and an optional error; with a package
            // it writes only the package reference, though status still decides whether the state
            // rows are cascaded below.
            if (fileExchangePackage == null)
            {
                query.setProperty("txn_status", status.ToString());
                logMessage += $"'txn_status' to {status.ToString()}";

                if (!string.IsNullOrEmpty(message))
                {
                    // The column limit comes from the cached property metadata of the
                    // FileExchangeTxn 'error' property, not from a constant.
                    var fileExchangeTxnItemTypeId = _cacheItemType
                        .GetItemType(CriteriaType.Name, "FileExchangeTxn")
                        .Id;
                    int maxErrorLength = _cacheProperties
                        .GetPropertyInfo(fileExchangeTxnItemTypeId, "error")
                        .StoredLength.GetValueOrDefault();
                    // The full text goes to the debug writer under FileExchangeTxn_<id>. The
                    // stored value keeps the first (limit minus suffix length) characters and then
                    // the suffix naming that message, so it ends at exactly the limit. For
                    // example, a 300-character message with a limit of 128 is stored as 128
                    // characters.
                    if (message.Length > maxErrorLength)
                    {
                        var messageId = "FileExchangeTxn_" + id;
                        _coreMessageWriter.WriteDebug(messageId, message);
                        string stackTraceReferenceMessage = $". See more details in {messageId} log file.";
                        message = message.Substring(0, maxErrorLength - stackTraceReferenceMessage.Length) + stackTraceReferenceMessage;
                    }

                    query.setProperty("error", message!);
                    logMessage += $" and 'error' to '{message}'";
                }
            }
            else
            {
                string fileExchangePackageId = fileExchangePackage.getID();
                query.setProperty("package", fileExchangePackageId);
                logMessage += $"'package' to {fileExchangePackageId}";
            }

            // -1 leaves transfer_attempts untouched; any other value is the count read before this
            // attempt and is stored incremented, e.g. 2 is written as "3".
            if (transferAttempts != -1)
            {
                ++transferAttempts;
                query.setProperty("transfer_attempts", transferAttempts.ToString(CultureInfo.InvariantCulture));
            }

            //Set all files status to 'Errored Occrred'
            if (status == ExchangeStatus.ErrorOccurred)
            {
                IOM.Item fileRels = _innovatorInstance.newItem("FileExchangeTxnState", "get");
                fileRels.setProperty("source_id", fileExchangeTxn.getID());
                fileRels.setAttribute("select", "file_id, file_name, status");
                // This read runs before the identity is raised, so it returns only the state rows
                // the caller can get.
                fileRels = fileRels.apply();
                for (int i = 0; i < fileRels.getItemCount(); ++i)
                {
                    var fileRel = fileRels.getItemByIndex(i);
                    if (ExchangeStatus.InProgress.ToString().Equals(fileRel.getProperty("status"), StringComparison.OrdinalIgnoreCase))
                    {
                        fileRel.setProperty("status", ExchangeStatus.ErrorOccurred.ToString());
                        fileRel.setAction("edit");
                        query.addRelationship(fileRel);
                    }
                }
            }
            //Update FileExchangeTxn and FileExchangeFiles in its own transaction
            _logger.LogDebug(logMessage);
            using (_secPermissions.GrantIdentity(SysIdentities.SuperUser))
            {
                // Wrapped in a delegate so the same apply can run either in a separate transaction
                // or against the current database; the database argument itself is not used.
                Action<InnovatorDatabase> updateFileExchangeTxn = db =>
                {
                    var result = query.apply();

                    // A failed apply is turned into an InnovatorServerException carrying the
                    // server's error string, so the caller never sees a silent error item.
                    if (result.isError())
                    {
                        //Rollback all changes: call transaction Rollback
                        throw new InnovatorServerException(result.getErrorString());
                    }
                };
                // StartFileExchangeTxn passes true here, so its InProgress mark is made through
                // ExecuteInSeparateTransaction before the transfer begins.
                if (isNewTransaction)
                {
                    _transactionManager.ExecuteInSeparateTransaction(updateFileExchangeTxn);
                }
                else
                {
                    //Update FileExchangeTxn in current transaction
                    updateFileExchangeTxn(_transactionManager.InnovatorDatabase);
                }
            }
        }

        /// <summary>
        /// Get default vault of the logged-on user
        /// </summary>
        /// <returns>IOM item of the user's default 'Vault'</returns>
        public IOM.Item GetUserDefaultVaultUrl()
        {
            // Reads the logged-on user with default_vault expanded and only vault_url_pattern
            // selected; the method returns that vault item, not a URL string.
            var idomItem = _innovatorInstance.newItem("User", "get");
            idomItem.setID(_logonUserInfo.ArasUserId);
            idomItem.setAttribute("expand", "1");
            idomItem.setAttribute("select", "default_vault(vault_url_pattern)");
            var userItem = idomItem.apply();
            return userItem.getPropertyItem("default_vault");
        }

        /// <summary>
        /// Loads the transaction with one level of FileExchangeTxnState rows. In the select list,
        /// fields before the pipe belong to the transaction and fields after it belong to the state
        /// rows, matching config_path ".|FileExchangeTxnState".
        /// </summary>
        internal IOM.Item GetTxnWithRequiredInfo(string fileExchangeTxnId)
        {
            var fileExchangeTxno = _innovatorInstance.newItem("FileExchangeTxn", "get");
            fileExchangeTxno.setID(fileExchangeTxnId);
            fileExchangeTxno.setAttribute("config_path", ".|FileExchangeTxnState");
            fileExchangeTxno.setAttribute("levels", "1");
            fileExchangeTxno.setAttribute("select",
                "txn_number, txn_status, txn_type, data, transfer_attempts,|file_name, file_id, status");
            return fileExchangeTxno.apply();
        }

        /// <summary>
        /// Method only for internal use. 
        /// </summary>
        public void CreateFileExchangeTxn(XmlDocument inDom, XmlDocument outDom)
        {
            // The request path is the SOAP body, then the action element, then AML/Item of type
            // FileExchangeTxn.
            string nodesPath = SoapBodyXPath + SOAPAction.CreateFileExchangeTxn.ToString();
            // A null node list and an empty one are reported with the same exception.
            XmlNodeList transactions = inDom.SelectNodes(nodesPath + "/AML/Item[@type='FileExchangeTxn']") ??
                                        throw new TagItemIsNotFoundInRequestException("AML does not have any item with type 'FileExchangeTxn'");
            if (transactions.Count == 0)
                throw new TagItemIsNotFoundInRequestException("AML does not have any item with type 'FileExchangeTxn'");

            var outPutFileExTxnIds = new List<string>();

            // Create an item and attach data to it for service provider
            foreach (XmlNode fileExchangeTxn in transactions)
            {
                // txn_type is matched without case and turned into the enum name, so "UPLOAD" is
                // accepted and handled as Upload.
                string txnType = BaseXml.GetNodeElement(fileExchangeTxn, "txn_type");
                string packageId = string.Empty;
                string fluffyTxnType;

                if (string.IsNullOrEmpty(txnType))
                    throw new ArgumentException("Type of transaction can't be null or empty");

                // Type should be 'Upload' or 'Download'. In case of upload the txn contains the Id of package to be uploaded.
                if (string.Equals(txnType.ToLowerInvariant(), "upload", StringComparison.Ordinal))
                {
                    fluffyTxnType = FileExchangeTxnType.Upload.ToString();
                    // Only uploads need a package id; downloads ignore the package element.
                    packageId = BaseXml.GetNodeElement(fileExchangeTxn, "package");
                    if(string.IsNullOrEmpty(packageId))
                        throw new ArgumentException("package id can't be null or empty, if type of transaction is 'upload'");
                }
                else if (string.Equals(txnType.ToLowerInvariant(), "download", StringComparison.Ordinal)) 
                    fluffyTxnType = FileExchangeTxnType.Download.ToString();
                else
                    throw new ArgumentException("type of transaction can be 'upload' or 'download'");
                
                // service_provider names the exchange service the factory creates for this
                // transaction.
                string provider = BaseXml.GetNodeElement(fileExchangeTxn, "service_provider");
                if (string.IsNullOrEmpty(provider))
                    throw new ArgumentException("File exchange service can't be null or empty");
                
                // The data element is copied into its own XmlDocument and passed to the service; a
                // request without a data element is rejected.
                var inDomData = fileExchangeTxn.SelectSingleNode("data");
                var data = BaseXml.CreateNewXMLDocument();
                if (inDomData == null) throw new ArgumentException("Passed data can't be null");
                data.LoadXml(inDomData.OuterXml);

                var factory = new FileExchangeServiceFactory(_iomConnection);
                var exchangeService = factory.CreateExchangeService(provider);
                IOM.Item newfileExchangeTxn;
                if (string.Equals(fluffyTxnType, FileExchangeTxnType.Upload.ToString(), StringComparison.Ordinal))
                {
                    // For an upload, the package is loaded with its FileExchangePackageFile rows
                    // (related_id only) so the service sees which files belong to it; a failed
                    // load is raised as ArgumentException with the server's error text.
                    var packageFiles = _innovatorInstance.newItem("FileExchangePackageFile", "get");
                    packageFiles.setAttribute("select", "related_id");
                    var package = _innovatorInstance.newItem("FileExchangePackage", "get");
                    package.setID(packageId);
                    package.addRelationship(packageFiles);
                    package = package.apply();
                    if (package.isError())
                        throw new ArgumentException(package.getErrorString());
                    // The service returns an item describing the new transaction, and it is
                    // applied here rather than by the service.
                    newfileExchangeTxn = exchangeService.SetupFileExchangeUpload(package, data);
                }
                else
                    newfileExchangeTxn = exchangeService.SetupFileExchangeDownload(data);

                // Only the apply of the new transaction runs as super user; the package read and
                // the service setup run as the caller.
                using (_secPermissions.GrantIdentity(SysIdentities.SuperUser))
                {
                    newfileExchangeTxn = newfileExchangeTxn.apply();
                }
                if (newfileExchangeTxn.isError())
                {
                    throw new InnovatorServerException(newfileExchangeTxn.dom);
                }

                // Ids are collected in request order; an exception anywhere in the loop ends the
                // method before any response item is written.
                outPutFileExTxnIds.Add(newfileExchangeTxn.getID());
            }

            // One Item per created transaction is written in the same order as the request items,
            // so clients can match them by position.
            System.Xml.XmlNode soap_body = Soap.MakeBordersImplementation(outDom);
            // Every FileExchangeTxn in one PackageRequestId in one Item.
            // The order of Items is important.
            foreach (var id in outPutFileExTxnIds)
            {
                XmlElement nextItem = (XmlElement) soap_body.AppendChild(outDom.CreateElement("Item"));
                nextItem.SetAttribute("type", "FileExchangeTxn");
                nextItem.SetAttribute("id", id);
            }
        }

        /// <summary>
        /// Method only for internal use. 
        /// </summary>
        /// <param name="inDom"></param>
        /// <param name="outDom"></param>
        public void StartFileExchangeTxn(XmlDocument inDom, XmlDocument outDom)
        {
            string nodesPath = SoapBodyXPath + SOAPAction.StartFileExchangeTxn.ToString();
            XmlNodeList transactions = inDom.SelectNodes(nodesPath + "/AML/Item[@type='FileExchangeTxn']") ??
                                       throw new TagItemIsNotFoundInRequestException(
                                           "AML does not have any item with type 'FileExchangeTxn'");
            if (transactions.Count == 0)
                throw new TagItemIsNotFoundInRequestException("AML does not have any item with type 'FileExchangeTxn'");

            // The node list is cast to XmlElement because GetNotEmptyId reads the id attribute of
            // each Item.
            foreach (XmlElement fileExchangeTxn in transactions)
            {
                // Contains 2 methods: obtaining the value of the attribute 'id' of the 'Item' tag and checking its validity
                string id = XmlItem.GetNotEmptyId(fileExchangeTxn, _errorLookup);

                // Only service_provider is read first, to pick the exchange service.
                var query = _innovatorInstance.newItem("FileExchangeTxn", "get");
                query.setID(id);
                query.setAttribute("select", "service_provider");
                query = query.apply();
                if (query.isError())
                {
                    throw new InnovatorServerException(query.dom);
                }

                string provider = query.getProperty("service_provider");
                var factory = new FileExchangeServiceFactory(_iomConnection);
                var exchangeService = factory.CreateExchangeService(provider);

                // The item is reloaded with status, transfer_attempts and its state rows; this
                // fuller item is what the service receives.
                query = GetTxnWithRequiredInfo(query.getID());
                ExchangeStatus fileExchangeTxnStatus;
                // Only NotStarted or ErrorOccurred transactions may start, so a retry after an
                // error is allowed while one in progress is refused. The status is parsed without
                // case, and a missing or unknown status is refused too.
                if (!Enum.TryParse(query.getProperty("txn_status"), true, out fileExchangeTxnStatus)
                    || (fileExchangeTxnStatus != ExchangeStatus.ErrorOccurred && fileExchangeTxnStatus != ExchangeStatus.NotStarted))
                    throw new InnovatorServerException($"The FileExchangeTxn '{query.getProperty("txn_number")}' (ID='{query.getID()}') could not be started transfer as it does not have status 'ErrorOccurred' or 'NotStarted'");
                // No package is passed, so only the status is set. Because InProgress is not
                // ErrorOccurred, the state rows are not cascaded; transfer_attempts is stored as
                // the read value plus one.
                UpdateFileExchangeTxn(
                    query, 
                    null,
                    ExchangeStatus.InProgress, 
                    isNewTransaction: true, 
                    null,
                    int.Parse(query.getProperty("transfer_attempts"), CultureInfo.InvariantCulture));

                exchangeService.StartFileExchangeTxn(query);
            }

            // Only the SOAP borders are written; this response carries no items.
            Soap.MakeBordersImplementation(outDom);
        }

        /// <summary>
        /// Worker that is used within UpdateFileExchangeStatus method to obtain Item holding required relationships.
        /// </summary>
        /// <returns>An encapsulated set of 'FileExchangeTxnState' items.</returns>
        private IOM.Item GetFileExchangeTxnStateItems(
            IOM.Item fileExchangeTxn,
            Dictionary<string, string>? dictFiles,
            bool isId)
        {
            // The AML is built as a string; the transaction id is escaped, and source_id restricts
            // the query to this transaction's state rows.
            string amlContent = "<Item type='FileExchangeTxnState' action='get' select='file_id, file_name, status'><source_id>" +
                                       SecurityElement.Escape(fileExchangeTxn.getID()) +
                                       "</source_id>";
            // Rows are matched by the dictionary keys when a dictionary is given, otherwise by the
            // ids of the relationships already on the passed item. An empty dictionary or no
            // relationships adds no condition, so every state row of the transaction is returned.
            if (dictFiles != null)
            {
                // With more than one condition they are wrapped in <or> so a row matches any of
                // them; e.g. keys "a.txt" and "b.txt" with isId false give
                // <or><file_name>…a.txt…</file_name><file_name>…b.txt…</file_name></or>.
                if (dictFiles.Count > 1)
                    amlContent += "<or>";

                string propertyName = isId ? "file_id" : "file_name";
                foreach (string k in dictFiles.Keys)
                    amlContent += String.Format(CultureInfo.InvariantCulture, "<{0}><![CDATA[{1}]]></{0}>", SecurityElement.Escape(propertyName), k.Replace("]]>", "]]]]><![CDATA[>", StringComparison.Ordinal));

                if (dictFiles.Count > 1)
                    amlContent += "</or>";
            }
            else
            {
                var txnStates = fileExchangeTxn.getRelationships();
                int txnStatesCount = txnStates.getItemCount();
                if (txnStatesCount > 1)
                    amlContent += "<or>";

                for (int i = 0; i < txnStatesCount; ++i)
                    amlContent += "<id>" + SecurityElement.Escape(txnStates.getItemByIndex(i).getID()) + "</id>";

                if (txnStatesCount > 1)
                    amlContent += "</or>";
            }

            amlContent += "</Item>";
            var resultItem = _innovatorInstance.newItem();
            // The built AML is loaded into an empty item and applied as a get, and the result is
            // returned as is.
            resultItem.loadAML(amlContent);
            return resultItem.apply();
        }

        /// <summary>
        /// Worker that is used within UpdateFileExchangeStatus method to edit 'FileExchangeTxnState' items after using GetFileExchangeTxnStateItems method.
        /// </summary>
        /// <exception cref="InnovatorServerException">Thrown when applying the statement is unsuccessful</exception>
        private void EditFileExchangeTxnStateItems(Aras.IOM.Item rels, Dictionary<string, string> dictFiles, ExchangeStatus status, bool isId, Dictionary<string, string>? idErrorMap)
        {
            // Every row edit is gathered into one AML batch that is applied once; an error result
            // is raised as InnovatorServerException.
            string amlContent = "<AML>";

            string propertyName = isId ? "file_id" : "file_name";
            int relsCount = rels.getItemCount();
            for (var i = 0; i < relsCount; i = checked(i + 1))
            {
                var fileExchangeTxnState = rels.getItemByIndex(i);
                // When names are keys and a dictionary is given, the row's file_name is looked up
                // to get the dictionary value. For example, file_name "a.txt" mapped to
                // "C:\x\a.txt" yields "C:\x\a.txt"; otherwise the row's own file_id or file_name
                // is used.
                string fileNameOrId = isId || dictFiles == null ? fileExchangeTxnState.getProperty(propertyName) : dictFiles[fileExchangeTxnState.getProperty(propertyName)];

                string error = string.Empty;

                // Errors are looked up by that value; rows with no entry get no error element, so
                // their stored error is left unchanged.
                if (idErrorMap != null && fileNameOrId != null && idErrorMap.ContainsKey(fileNameOrId))
                {
                    var txnErrorMessage = idErrorMap[fileNameOrId];
                    // Truncation works as in UpdateFileExchangeTxn, but uses the length of the
                    // FileExchangeTxnState 'error' property and a message id built from the result
                    // item's id.
                    string fileExchangeTxnStateItemTypeId = _cacheItemType.GetItemType(CriteriaType.Name, "FileExchangeTxnState").Id;
                    int maxErrorLength = _cacheProperties.GetPropertyInfo(fileExchangeTxnStateItemTypeId, "error").StoredLength.GetValueOrDefault();
                    if (txnErrorMessage.Length > maxErrorLength)
                    {
                        var messageIdentity = "FileExchangeTxnState_"+ rels.getID();
                        _coreMessageWriter.WriteDebug(messageIdentity, txnErrorMessage);
                        string stackTraceReferenceMessage = $". See more details in {messageIdentity} log file.";
                        // cut message from the end to stackTraceReferenceMessage text
                        txnErrorMessage = txnErrorMessage.Substring(0, maxErrorLength - stackTraceReferenceMessage.Length) + stackTraceReferenceMessage;
                    }

                    // "]]>" in the message is split across two CDATA sections so the text cannot
                    // end the section early.
                    error = "<error><![CDATA[" + (txnErrorMessage.Replace("]]>", "]]]]><![CDATA[>", StringComparison.Ordinal)) + "]]></error>";
                }

                string filePath = string.Empty;
                // When matching by name with a dictionary, the dictionary value is written into
                // the row's file_id.
                if (!isId && dictFiles != null && fileNameOrId != null)
                    filePath = "<file_id>" + SecurityElement.Escape(fileNameOrId) + "</file_id>";

                // Every selected row gets the same status; the error and file_id elements are
                // added only when they were built above.
                amlContent += String.Format(
                    CultureInfo.InvariantCulture, 
                    "<Item type='FileExchangeTxnState' action='edit' id='{0}'><status>{1}</status>{2}{3}</Item>",
                    SecurityElement.Escape(fileExchangeTxnState.getID()),
                    SecurityElement.Escape(status.ToString()),
                    error, 
                    filePath);
            }
            amlContent += "</AML>";

            var resultItem = _innovatorInstance.applyAML(amlContent);
            if (resultItem.isError())
                throw new InnovatorServerException(resultItem.getErrorString());
        }
    }
}
