/*
 * Reports that a named feature has no licenses, as a kind of LicenseWasNotConsumedException. The
 * error-lookup Create builds the message from the lookup, keyed by this type's full name and given
 * the feature name. Both Create overloads go through the string constructor, which adds the
 * qualified name Server.FeatureHasNoLicensesException in the SOAP-ENV namespace.
 */
using System;
using System.Xml;

namespace Aras.Server.Licensing;


public class FeatureHasNoLicensesException : LicenseWasNotConsumedException
{
    #region Public Constructors

    public FeatureHasNoLicensesException()
    {
    }

    #endregion

    #region Internal Methods

    internal static FeatureHasNoLicensesException Create(Core.Abstractions.Internal.IErrorLookup errLookup,
        string featureName)
    {
        return new FeatureHasNoLicensesException(
            errLookup.Lookup(typeof(FeatureHasNoLicensesException).FullName, featureName));
    }

    internal static FeatureHasNoLicensesException Create(string faultMessage)
    {
        return new FeatureHasNoLicensesException(faultMessage);
    }

    #endregion

    #region Public Constructors

    public FeatureHasNoLicensesException(string faultMessage)
        : base(new XmlQualifiedName("Server.FeatureHasNoLicensesException", "SOAP-ENV"), faultMessage)
    {
    }

    /// <summary>
    /// This constructor passes the message and inner exception straight to the base without a
    /// qualified name.
    /// </summary>
    public FeatureHasNoLicensesException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    #endregion
}
