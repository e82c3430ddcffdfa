/*
 * Result of an SSVC license check: either valid with a license id, or invalid with the server
 * exception that explains the failure. Each constructor sets one of these and leaves the other
 * null.
 */
using Aras.Server.Core;

namespace Aras.Server.SSVC
{
    internal class SsvcLicenseInfo
    {
        public SsvcLicenseInfo(string licenseId)
        {
            IsValid = true;
            LicenseId = licenseId;
        }

        public SsvcLicenseInfo(InnovatorServerException exception)
        {
            IsValid = false;
            FailReason = exception;
        }

        public bool IsValid { get; }
        public string LicenseId { get; }
        public InnovatorServerException FailReason { get; }
    }
}
