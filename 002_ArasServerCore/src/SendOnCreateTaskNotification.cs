/*
 * Asks the agent service to start conversion for the task in the request. It passes the task id
 * and the name read from the rule item nested under rule_id. A failure to start is logged and
 * swallowed, so the request does not fail because of it. outDom and eventData are ignored.
 */
using System;
using System.Xml;
using Aras.Net;
using AgentService;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class SendOnCreateTaskNotification : IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;
        private readonly IAgentClient _agentClient;
        private readonly ILogger<SendOnCreateTaskNotification> _logger;

        public SendOnCreateTaskNotification(IErrorLookup errorLookup, IAgentClient agentClient, ILogger<SendOnCreateTaskNotification> logger)
        {
            _errorLookup = errorLookup;
            _agentClient = agentClient;
            _logger = logger;
        }

        #region Main

        private void IInternalMethod_Main(XmlDocument inDom)
        {
            XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            string conversionTaskId = requestItem.GetNodeElement("id");
            // Reads rule_id/Item, so rule_id must hold a full rule item, as
            // OnAfterAddConversionTask places in its request, not just an id.
            string conversionProcessName = requestItem.SelectSingleNode("rule_id/Item").GetItemProperty("name");

            // start conversion
            try
            {
                _agentClient.StartConversion(conversionTaskId, conversionProcessName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Starting of force conversion failed");
            }
        }
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom);
        }
        #endregion
    }
}
