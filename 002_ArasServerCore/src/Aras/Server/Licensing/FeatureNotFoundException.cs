/*
 * Reports that a requested feature was not found, as a LicenseWasNotConsumedException. Create
 * builds the message from the error lookup using this type's full name plus the feature name. It
 * then goes through the string constructor, which attaches Server.FeatureNotFoundException in the
 * SOAP-ENV namespace.
 */
using System;
using System.Xml;

namespace Aras.Server.Licensing;

public class FeatureNotFoundException : LicenseWasNotConsumedException
{
    #region Internal Methods

    internal static FeatureNotFoundException Create(Core.Abstractions.Internal.IErrorLookup errLookup,
        string featureName)
    {
        return new FeatureNotFoundException(
            errLookup.Lookup(typeof(FeatureNotFoundException).FullName, featureName));
    }

    #endregion

    #region Public Constructors

    public FeatureNotFoundException()
    {
    }

    public FeatureNotFoundException(string faultMessage)
        : base(new XmlQualifiedName("Server.FeatureNotFoundException", "SOAP-ENV"), faultMessage)
    {
    }

    public FeatureNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    #endregion
}
