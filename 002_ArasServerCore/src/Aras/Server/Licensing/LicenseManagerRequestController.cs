/*
 * Runs one operation against the call context's license manager as a SOAP action and wraps its
 * return value in an ObjectResponse. The second constructor adapts a void action into the same
 * delegate, so such calls answer with a null object.
 */
namespace Aras.Server.Licensing
{
    using System;
    using System.Web;
    using Aras.Server.Core;
    using Aras.Server.Core.Abstractions.Internal;

    internal class LicenseManagerRequestController : SoapActionRequestController
    {
        private readonly Func<ILicenseManager, object> _operationHandler;

        internal LicenseManagerRequestController(ICallContextInternal callContext, Func<ILicenseManager, object> operationHandler)
            : base(callContext)
        {
            _operationHandler = operationHandler;
        }
        internal LicenseManagerRequestController(ICallContextInternal callContext, Action<ILicenseManager> actionHandler)
            : base(callContext)
        {
            _operationHandler = (licenseManager) =>
            {
                actionHandler(licenseManager);
                return null;
            };
        }

        protected override IResponse GetResponse()
        {
            try
            {
                return new ObjectResponse(_operationHandler(CCO.LicenseManager));
            }
            catch (InnovatorServerException err)
            {
                // InnovatorServerException is rethrown as an InvalidOperationException whose
                // message is the original exception's full type name, with the original kept as
                // the inner exception.
                throw new InvalidOperationException(err.GetType().FullName, err);
            }
        }

        internal override bool DoCatchExceptions()
        {
            return false;
        }
    }
}
