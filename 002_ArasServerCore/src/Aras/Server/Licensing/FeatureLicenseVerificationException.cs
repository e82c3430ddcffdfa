/*
 * Signals failed feature license verification, as a LicenseWasNotConsumedException. Create takes
 * the message from the error lookup, keyed by this type's full name. It hands that message, with
 * the failing item's detail, to the protected constructor. That constructor and the public string
 * constructor both attach Server.FeatureLicenseVerificationException in SOAP-ENV, but only the one
 * Create uses carries an IExceptionDetail.
 */
using System;
using System.Xml;
using Aras.Server.Core;

namespace Aras.Server.Licensing;

public class FeatureLicenseVerificationException : LicenseWasNotConsumedException
{
    #region Internal Methods

    internal static FeatureLicenseVerificationException Create(Core.Abstractions.Internal.IErrorLookup errLookup,
        IExceptionDetail failedItem)
    {
        return new FeatureLicenseVerificationException(
            errLookup.Lookup(typeof(FeatureLicenseVerificationException).FullName), failedItem);
    }

    #endregion

    #region Protected Constructors

    protected FeatureLicenseVerificationException(string faultMessage, IExceptionDetail failedDetail)
        : base(new XmlQualifiedName("Server.FeatureLicenseVerificationException", "SOAP-ENV"), faultMessage,
            failedDetail)
    {
    }

    #endregion

    #region Public Constructors

    public FeatureLicenseVerificationException()
    {
    }

    public FeatureLicenseVerificationException(string faultMessage)
        : base(new XmlQualifiedName("Server.FeatureLicenseVerificationException", "SOAP-ENV"), faultMessage)
    {
    }

    public FeatureLicenseVerificationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    #endregion
}
