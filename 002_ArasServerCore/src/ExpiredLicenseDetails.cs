/*
 * Adds the expiration date and feature name to the base license failure details, copied from the
 * restriction and the license when constructed.
 */
using Aras.Server.Licensing;
using System;

namespace Aras.Server.Core
{
	internal class ExpiredLicenseDetails : FailedLicenseDetails
	{
		internal DateTime ExpirationDate { get; private set; }
		internal string FeatureName { get; private set; }

		internal ExpiredLicenseDetails(IFeatureLicense license, ExpirationDateRestriction restriction)
			: base(license, restriction)
		{
			this.ExpirationDate = (DateTime)restriction.ExpirationDate;
			this.FeatureName = license.FeatureName;
		}
	}
}
