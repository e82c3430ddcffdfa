/*
 * Handles a SOAP conflict-detection request. It first authenticates the caller from the
 * AUTHUSERTOKEN header, then loads the stored configuration XML into a new item and checks it
 * against the supplied rules with a local conflict detection service. Failures are thrown to the
 * caller rather than turned into an error response.
 */
using Aras.IOM;
using Aras.IOME.ConflictDetection;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Authentication;
using Aras.Server.Core.ConflictDetection;
using Aras.Server.Core.ObjectModel;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal class ConflictDetectionServiceRequestController : SoapActionRequestController
    {
        private readonly XmlElement _configurationElement;
        private readonly IList<ServiceConflictDetectionRule> _rules;

        internal ConflictDetectionServiceRequestController(ICallContextInternal callContext, XmlElement configurationElement, IList<ServiceConflictDetectionRule> rules)
            : base(callContext)
        {
            _configurationElement = configurationElement;
            _rules = rules;
        }

        protected override IResponse ProcessInnovatorServerException(InnovatorServerException e)
        {
            // Both exception overrides wrap the original exception as the inner exception and
            // throw, so no response is built here.
            throw new Exception("Rethrow exception, look at inner exception", e);
        }

        protected override IResponse ProcessException(Exception e)
        {
            throw new Exception("Rethrow exception, look at inner exception", e);
        }

        protected override IResponse GetResponse()
        {
            try
            {
                // Authentication must succeed before any conflict check runs, and a failure here
                // is caught and rewrapped below.
                var authenticateInfo = Factory.CreateInfo(
                    CCO.ContextII.GetDecodedHeader("AUTHUSERTOKEN"),
                    TokenValidationInfo,
                    CCO.ActionProcessor,
                    CCO.SymmetricAlgorithms);
                AuthenticateUser(authenticateInfo);

                var conflictDetectionService = new ConflictDetectionLocalService(CCO.CacheMethod, CCO.MethodEvaluator, CCO.IOMConnection, CCO.ErrorLookup);
                var configurationItem = IomFactory.CreateInnovator(CCO.IOMConnection).newItem();
                // The item is loaded from the element's outer XML, so it receives the element
                // itself and not only its children.
                configurationItem.loadAML(_configurationElement.OuterXml);

                // The results are copied into a new list before being wrapped in the response.
                return new ObjectResponse(new List<ConflictDetectionResult>(conflictDetectionService.CheckForConflicts(configurationItem, _rules)));
            }
            catch (Exception e)
            {
                // Every failure, authentication included, is rethrown with the original
                // exception's full type name as the message.
                throw new InvalidOperationException(e.GetType().FullName, e);
            }
        }
    }
}
