/*
 * Runs a conversion task by applying the completion handler's method to the task's item on this
 * server, then reports the outcome back to the conversion framework. InvokeTargetServer signs in
 * to the loopback URL as the logged-on user, with a connection timeout taken from the task's rule.
 * It does the work on a background task and does not wait for it. The response is passed to
 * ConversionTaskUserDataUpdater and then turned by CreateConversionResult into a success or
 * failure. Any exception becomes a failed result, and OnConvertCompleted is called on every path
 * before logout.
 */
using System;
using Aras.ConversionFramework;
using Aras.ConversionFramework.Models;
using Aras.IOM;
using Aras.IOM.OAuth;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.ConversionFramework.Models.DAL;
using Aras.Server.Core.InternalMethods.AccessControl.DerivedRelationships;
using Aras.ConversionFramework.Proxy;
using Aras.Net;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;
using Aras.Server.Security;
using Aras.Server.OAuth;
using System.Collections.Generic;
using Aras.ConversionFramework.Converter;

namespace Aras.Server.Core
{
    internal class InvokeMethodOnConvertDerivedRelationship : InvokeStandardConverter, IInternalMethod
    {
        private readonly IDatabase _database;
        private readonly IInnovatorContext _context;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IAuthenticatorFactory _authAuthenticatorFactory;
        private readonly IServerEnvironment _serverEnvironment;

        public InvokeMethodOnConvertDerivedRelationship(
            IDatabase database,
            IErrorLookup errorLookup,
            IInnovatorContext context,
            ILogonUserInfo logonUserInfo,
            IServerConnection serverConnection,
            IServerEnvironment serverEnvironment,
            ITokenProtectedFunctionsPublicAPI tokenProtectedFunctions,
            ILogger<InvokeMethodOnConvertDerivedRelationship> logger,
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

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom, eventData);
        }

        protected override void InvokeTargetServer(XmlDocument inDom, ConversionTask ctask)
        {
            // Single throws unless exactly one handler is a CompleteEvent; its UserData names the
            // action applied to the item.
            var method = ctask.ConversionTaskEventHandlers.Single(handler => handler.EventType == ConversionTaskEventType.CompleteEvent);
            var converterMethod = method.UserData;

            var authenticator = _authAuthenticatorFactory.CreateImpersonateAuthenticator(
                _logonUserInfo.ArasUser,
                _database.DatabaseName,
                _context.TokenValidationInfo?.Token);
            var connection = CreateInternalHttpServerConnection(_serverEnvironment.LoopbackUrl.ToString(), _database.DatabaseName, authenticator);
            // The rule's Timeout is in minutes and is converted to milliseconds: 5 gives 5 * 60 *
            // 1000 = 300000. checked makes an overflowing product throw OverflowException here
            // instead of wrapping.
            connection.Timeout = checked(ctask.Rule.Timeout * 60 * 1000);
            var innovator = new Innovator(connection);
            Task.Factory.StartNew(() =>
            {
                ConversionResult conversionResult = null;
                // A fresh task object receives the completion; its Item is set only after applyAML
                // returns.
                ConversionTask convertedTask = new ConversionTask();
                try
                {
                    connection.Login();

                    var item = innovator.newItem();
                    var amlElement = item.dom.CreateElement("AML");
                    var importedItemNode = (XmlElement)item.dom.ImportNode(ctask.Item.node, true);
                    amlElement.AppendChild(importedItemNode);
                    // RemoveAll clears the new item's existing content, so the AML element, built
                    // outside the document, becomes its only root.
                    item.dom.RemoveAll();
                    item.dom.AppendChild(amlElement);
                    item.node = importedItemNode;
                    item.setAction(converterMethod);

                    var result = innovator.applyAML(item.dom.OuterXml);
                    convertedTask.Item = item;
                    // The applyAML response updates the task's user data before the result is
                    // built.
                    ConversionTaskUserDataUpdater.UpdateConversionTaskUserData(result, convertedTask);
                    conversionResult = CreateConversionResult(result);
                }
                catch (Exception exc)
                {
                    // Any failure, including in Login or in the user data update, becomes a failed
                    // result, so completion is still reported.
                    conversionResult = new ConversionResult(exc);
                }
                finally
                {
                    // Completion is reported before Logout, with either the success or the error
                    // result.
                    convertedTask.OnConvertCompleted(conversionResult);
                    connection.Logout();
                }
            }, true, _logger, TaskCreationOptions.None);
        }

        private static ConversionResult CreateConversionResult(Item itemResult)
        {
            // Only isError decides the outcome. A successful response maps to a result with an
            // empty file list; an error response is wrapped in an InnovatorServerException built
            // from its DOM.
            if (!itemResult.isError())
            {
                return new ConversionResult(new List<FileConversionResult>());
            }

            return new ConversionResult(new InnovatorServerException(itemResult.dom));
        }
    }
}
