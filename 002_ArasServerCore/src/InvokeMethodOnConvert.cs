/*
 * Runs a conversion task by applying a server method to the task's item, instead of calling an
 * external conversion server. The inherited entry point builds the ConversionTask from the request
 * and calls the InvokeTargetServer override here. The override signs in to this server's loopback
 * URL as the logged-on user and applies the task item on a background task, using the completion
 * handler's method as the item's action. InvokeTargetServer returns without waiting for that task.
 */
using System;
using Aras.ConversionFramework;
using Aras.ConversionFramework.Models;
using Aras.IOM;
using Aras.IOM.OAuth;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.ConversionFramework.Models.DAL;
using Aras.ConversionFramework.Proxy;
using Aras.Net;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;
using Aras.Server.Security;
using Aras.Server.OAuth;

namespace Aras.Server.Core
{
    internal class InvokeMethodOnConvert : InvokeStandardConverter, IInternalMethod
    {
        private readonly IDatabase _database;
        private readonly IInnovatorContext _context;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IAuthenticatorFactory _authAuthenticatorFactory;
        private readonly IServerEnvironment _serverEnvironment;

        public InvokeMethodOnConvert(
            IDatabase database,
            IErrorLookup errorLookup,
            IInnovatorContext context,
            ILogonUserInfo logonUserInfo,
            IServerConnection serverConnection,
            IServerEnvironment serverEnvironment,
            ITokenProtectedFunctionsPublicAPI tokenProtectedFunctions,
            ILogger<InvokeMethodOnConvert> logger,
            IDiscoveryDocumentProvider discoveryDocumentProvider,
            IAuthenticatorFactory authAuthenticatorFactory)
            : base(database, errorLookup, context, logonUserInfo, serverConnection, serverEnvironment, tokenProtectedFunctions, logger, discoveryDocumentProvider, authAuthenticatorFactory)
        {
            _database = database;
            _context = context;
            _logonUserInfo = logonUserInfo;
            _authAuthenticatorFactory = authAuthenticatorFactory;
            _serverEnvironment = serverEnvironment;
        }

        /// <summary>
        /// Explicit interface entry point; it forwards to the shared base routine, so the
        /// overridden InvokeTargetServer below is the one that runs.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom, eventData);
        }

        protected override void InvokeTargetServer(XmlDocument inDom, ConversionTask ctask)
        {
            // Single throws unless exactly one handler has the CompleteEvent type; that handler's
            // UserData becomes the action applied to the item.
            var method =
                ctask.ConversionTaskEventHandlers.Single(
                    handler => handler.EventType == ConversionTaskEventType.CompleteEvent);
            var converterMethod = method.UserData;

            // Impersonates the logged-on user, reusing the current request's token when one exists
            // and passing null otherwise.
            var authenticator = _authAuthenticatorFactory.CreateImpersonateAuthenticator(
                _logonUserInfo.ArasUser,
                _database.DatabaseName,
                _context.TokenValidationInfo?.Token);
            var connection = CreateInternalHttpServerConnection(_serverEnvironment.LoopbackUrl.ToString(), _database.DatabaseName, authenticator);
            var innovator = new Innovator(connection);
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Login and the AML request both run on the background thread, after
                    // InvokeTargetServer has returned.
                    connection.Login();

                    var item = innovator.newItem();
                    var amlElement = item.dom.CreateElement("AML");
                    var importedItemNode = (XmlElement)item.dom.ImportNode(ctask.Item.node, true);
                    amlElement.AppendChild(importedItemNode);
                    // The AML element was built outside the document, so it survives RemoveAll;
                    // clearing the document first leaves room for it as the single root.
                    item.dom.RemoveAll();
                    item.dom.AppendChild(amlElement);
                    // Pointing item.node at the imported copy makes setAction write the action
                    // onto the task item inside the AML element.
                    item.node = importedItemNode;
                    item.setAction(converterMethod);

                    innovator.applyAML(item.dom.OuterXml);
                }
                finally
                {
                    // Logout runs even when Login or applyAML throws.
                    connection.Logout();
                }
            }, true, _logger, TaskCreationOptions.None);
        }
    }
}
