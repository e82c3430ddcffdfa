/*
 * Decides whether a login must take a concurrent license. After the framework license is
 * validated, any license type other than exactly "Unlimited" or "Verified" needs one; the
 * comparison is ordinal and case-sensitive.
 */
using System;

namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	internal sealed class CheckConcurrentLicenseNeededHandler : IActionHandler<CheckConcurrentLicenseNeeded, bool>
	{
		private readonly IFrameworkLicense _frameworkLicense;
		private readonly IInnovatorServerConfig _serverConfig;

		public CheckConcurrentLicenseNeededHandler(
				IFrameworkLicense _frameworkLicense,
				IInnovatorServerConfig _serverConfig)
		{
			this._frameworkLicense = _frameworkLicense;
			this._serverConfig = _serverConfig;
		}

		public bool Invoke(CheckConcurrentLicenseNeeded action)
		{
			// Runs before the license type is read, so if validation throws, no answer is
			// returned.
			this._frameworkLicense.Validate();
			string type = _serverConfig.GetLicenseConfig().Type;
			return (!string.Equals(type, "Unlimited", StringComparison.Ordinal) &&
				!string.Equals(type, "Verified", StringComparison.Ordinal));
		}
	}
}
