/*
 * Exception for an expired feature license. The static Create methods build it from a looked-up
 * fault message or from a supplied one, and attach the details of the failing item.
 */
using System;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
    internal class FeatureLicenseExpiredException : FeatureLicenseValidationException
    {
        /// <summary>
        /// Looks the message up under the key of FeatureLicenseValidationException, not under a key
        /// named for expiry.
        /// </summary>
        internal static FeatureLicenseExpiredException Create(IErrorLookup errLookup, IExceptionDetail failedItem)
        {
            return new FeatureLicenseExpiredException(errLookup.Lookup("Aras.Server.Licensing.FeatureLicenseValidationException"), failedItem);
        }
        internal static FeatureLicenseExpiredException Create(string faultString, IExceptionDetail failedItem)
        {
            return new FeatureLicenseExpiredException(faultString, failedItem);
        }

        public FeatureLicenseExpiredException(string message) : base(message)
        {
        }

        public FeatureLicenseExpiredException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public FeatureLicenseExpiredException()
        {
        }

        protected FeatureLicenseExpiredException(string faultMessage, IExceptionDetail failedLicenseDetails) : base(faultMessage, failedLicenseDetails)
        {
        }
    }
}
