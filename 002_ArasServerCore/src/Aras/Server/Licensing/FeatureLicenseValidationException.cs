/*
 * Signals failed feature license validation, as a LicenseWasNotConsumedException. Create fetches
 * the message from the error lookup under this type's full name. It passes that message, with the
 * failed license details, to the protected constructor, which adds
 * Server.FeatureLicenseValidationException in the SOAP-ENV namespace.
 */
using System;
using System.Xml;
using Aras.Server.Core;

namespace Aras.Server.Licensing;

public class FeatureLicenseValidationException : LicenseWasNotConsumedException
{
    #region Internal Methods

    internal static FeatureLicenseValidationException Create(Core.Abstractions.Internal.IErrorLookup errLookup,
        IExceptionDetail failedItem)
    {
        return new FeatureLicenseValidationException(
            errLookup.Lookup(typeof(FeatureLicenseValidationException).FullName), failedItem);
    }

    #endregion

    #region Public Constructors

    public FeatureLicenseValidationException()
    {
    }

    /// <summary>
    /// Unlike the string constructors of the other feature exceptions here, this one forwards the
    /// text to base(message) with no qualified name.
    /// </summary>
    public FeatureLicenseValidationException(string message)
        : base(message)
    {
    }

    public FeatureLicenseValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    #endregion

    #region Protected Constructors

    protected FeatureLicenseValidationException(string faultMessage, IExceptionDetail failedLicenseDetails)
        : base(new XmlQualifiedName("Server.FeatureLicenseValidationException", "SOAP-ENV"), faultMessage,
            failedLicenseDetails)
    {
    }

    #endregion
}
