/*
 * Signals that the feature tree could not be decrypted, as a LicenseWasNotConsumedException.
 * Create needs only the error lookup, keying the message by this type's full name with no
 * arguments or detail. The string constructor attaches Server.FeatureTreeDecryptException in
 * SOAP-ENV.
 */
using System;
using System.Xml;

namespace Aras.Server.Licensing;

public class FeatureTreeDecryptException : LicenseWasNotConsumedException
{
    #region Internal Methods

    internal static FeatureTreeDecryptException Create(Core.Abstractions.Internal.IErrorLookup errLookup)
    {
        return new FeatureTreeDecryptException(
            errLookup.Lookup(typeof(FeatureTreeDecryptException).FullName));
    }

    #endregion

    #region Public Constructors

    public FeatureTreeDecryptException()
    {
    }

    public FeatureTreeDecryptException(string faultMessage)
        : base(new XmlQualifiedName("Server.FeatureTreeDecryptException", "SOAP-ENV"), faultMessage)
    {
    }

    public FeatureTreeDecryptException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    #endregion
}
