using System;
using System.Xml;
using Aras.OAuth.Model;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Authentication;

namespace Aras.Server.Core
{
    /// <summary>
    /// Base of the controllers that answer a request in-process: authenticate, then build the
    /// response. Subclasses choose how a failure is answered; by default a failure becomes a SOAP
    /// fault document.
    /// </summary>
    internal abstract class SoapActionRequestController : IInnovatorRequestController
    {
        protected SoapActionRequestController(ICallContextInternal callContext)
        {
            CCO = callContext ?? throw new ArgumentNullException(nameof(callContext));
        }

        protected ICallContextInternal CCO { get; }

        /// <summary>
        /// The validated bearer token of the request, or null.
        /// </summary>
        protected TokenValidationInfo TokenValidationInfo => CCO.ContextII.TokenValidationInfo;

        public IResponse ProcessRequest()
        {
            if (!DoCatchExceptions())
            {
                return Respond();
            }

            try
            {
                return Respond();
            }
            catch (InnovatorServerException e)
            {
                return ProcessInnovatorServerException(e);
            }
            catch (Exception e)
            {
                return ProcessException(e);
            }
        }

        private IResponse Respond()
        {
            PerformAuthentification();
            return GetResponse();
        }

        protected abstract IResponse GetResponse();

        /// <summary>
        /// Runs before GetResponse; controllers that need a logged-on user authenticate here.
        /// </summary>
        protected virtual void PerformAuthentification()
        {
        }

        /// <summary>
        /// Whether a failure is answered by ProcessInnovatorServerException or ProcessException
        /// instead of leaving the controller.
        /// </summary>
        internal virtual bool DoCatchExceptions()
        {
            return true;
        }

        protected virtual IResponse ProcessInnovatorServerException(InnovatorServerException e)
        {
            XmlDocument faultDom = BaseXml.CreateNewXMLDocument();
            e.ToSoapFault(faultDom);
            return new XMLResponse(faultDom, CCO.ContextII, CCO.Logger);
        }

        protected virtual IResponse ProcessException(Exception e)
        {
            CCO.ContextII.WriteTrace("Exception", e.Message);
            XmlDocument faultDom = BaseXml.CreateNewXMLDocument();
            Soap.SetErrorMessage(faultDom, e, GetType().Name);
            return new XMLResponse(faultDom, CCO.ContextII, CCO.Logger);
        }

        /// <summary>
        /// Logs the user of the credentials on, with the options the request's headers ask for.
        /// </summary>
        protected void AuthenticateUser(BaseAuthenticateInfo authenticateInfo)
        {
            var optionsProvider = new PerformAuthenticationOptionsProvider(
                new Microsoft.AspNetCore.Http.HttpContextAccessor { HttpContext = CCO.Context },
                CCO.ContextII.Session);
            CCO.AuthenticateInternal.Authenticate(authenticateInfo, optionsProvider.GetPerformAuthenticationOptions());
        }

        /// <summary>
        /// Runs a SOAP action on the request document, with the security checks of the action, and
        /// gives its response document.
        /// </summary>
        protected virtual XmlDocument ProcessSoapAction(string soapAction, XmlDocument requestDom)
        {
            XmlDocument responseDom = BaseXml.CreateNewXMLDocument();
            CCO.ApplySoapAction.Apply(soapAction, requestDom, responseDom, true);
            return responseDom;
        }
    }
}
