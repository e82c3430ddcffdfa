using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Core.MetaDataInfo;

namespace Aras.Server.Core
{
    /// <summary>
    /// Sends SOAP requests to the vault servers over HTTP, rewrites vault URLs for the client and
    /// runs the server events a vault server asks for.
    /// </summary>
    internal class VaultServer : IVaultServer
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IErrorLookup _errorLookup;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly IServerEvents _serverEvents;
        private readonly ITransactionManager _transactionManager;

        public VaultServer(ICacheItemType cacheItemType, IErrorLookup errorLookup, IHttpClientFactory httpClientFactory, IServerEnvironment serverEnvironment, IServerEvents serverEvents, ITransactionManager transactionManager)
        {
            _cacheItemType = cacheItemType;
            _errorLookup = errorLookup;
            _httpClientFactory = httpClientFactory;
            _serverEnvironment = serverEnvironment;
            _serverEvents = serverEvents;
            _transactionManager = transactionManager;
        }

        /// <summary>
        /// Posts inXml to the vault's URL, its variables replaced for this server, and loads the
        /// answer into outDom. A vault that can't be reached, times out or answers no XML leaves a
        /// fault in outDom; with doRollback a fault of either kind rolls back the open transactions.
        /// </summary>
        public void SendRequestToVaultServer(VaultInfo vaultInfo, string inXml, string soapAction, XmlDocument outDom, IDictionary<string, string> headers, string userName, bool doRollback, int timeout)
        {
            string vaultUrl = _serverEnvironment.TransformUrl(vaultInfo.VaultUrlPattern);
            try
            {
                using (HttpClient client = _httpClientFactory.CreateClient())
                using (var request = new HttpRequestMessage(HttpMethod.Post, vaultUrl))
                {
                    // Timeout.Infinite (-1) gives Timeout.InfiniteTimeSpan.
                    client.Timeout = TimeSpan.FromMilliseconds(timeout);
                    request.Content = new StringContent(inXml, Encoding.UTF8, "text/xml");
                    request.Headers.TryAddWithoutValidation("SOAPACTION", soapAction);
                    if (headers != null)
                    {
                        foreach (KeyValuePair<string, string> header in headers)
                        {
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    if (!string.IsNullOrEmpty(userName))
                    {
                        request.Headers.TryAddWithoutValidation("AUTHUSER", userName);
                    }

                    using (HttpResponseMessage response = client.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        // A vault fault comes with an error status and a SOAP body; both are read
                        // as the answer.
                        XmlHelper.LoadXml(outDom, response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult());
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is XmlException)
            {
                Soap.SetErrorMessage(outDom, e, soapAction + " request to the vault server " + vaultUrl);
            }

            if (doRollback && Soap.HasAnyFault(outDom))
            {
                _transactionManager.RollbackTransactions();
            }
        }

        /// <summary>
        /// The steps of a vault transaction: a fault rolls back, and the request may take as long
        /// as the vault needs.
        /// </summary>
        public void SendRequestToVaultServer(VaultInfo vaultInfo, string inXml, string soapAction, XmlDocument outDom)
        {
            SendRequestToVaultServer(vaultInfo, inXml, soapAction, outDom, null, null, true, Timeout.Infinite);
        }

        /// <summary>
        /// Every request is sent, whatever the vaults before it answered, and nothing is rolled
        /// back. outDom keeps the first fault, else the last answer.
        /// </summary>
        public void SendSafeRequestsToVaultServer(Dictionary<VaultInfo, string> requestDictionary, string soapAction, XmlDocument outDom)
        {
            foreach (KeyValuePair<VaultInfo, string> vaultRequest in requestDictionary)
            {
                XmlDocument answer = BaseXml.CreateNewXMLDocument();
                SendRequestToVaultServer(vaultRequest.Key, vaultRequest.Value, soapAction, answer, null, null, false, Timeout.Infinite);
                if (!Soap.HasAnyFault(outDom))
                {
                    BaseXml.CopyXmlDocument(outDom, answer);
                }
            }
        }

        /// <summary>
        /// The request item comes back in Result with every URL variable in it
        /// ($[HTTP_PREFIX_SERVER], $[HTTP_HOST_SERVER], ...) replaced by this server's value.
        /// </summary>
        public void TransformVaultServerUrl(XmlDocument inDom, XmlDocument outDom)
        {
            XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string transformedItem = _serverEnvironment.TransformUrl(requestItem.OuterXml);
            Soap.MakeBordersImplementation(outDom).InnerXml = transformedItem;
        }

        /// <summary>
        /// Runs the handlers of the server event named by the request item's event attribute on
        /// its item type, with the request as their item; what they answer lands in outDom, and a
        /// fault from a handler is thrown.
        /// </summary>
        public void ApplyVaultServerEvents(XmlDocument inDom, XmlDocument outDom)
        {
            XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, requestItem.GetAttribute("type"));
            var eventDataCollection = new Dictionary<XmlDocument, object> { { inDom, null } };
            _serverEvents.Execute(outDom, itemType, requestItem.GetAttribute("event"), EventSpecificData.None, eventDataCollection, true, ServerEventVersion.All, null);
        }
    }
}
