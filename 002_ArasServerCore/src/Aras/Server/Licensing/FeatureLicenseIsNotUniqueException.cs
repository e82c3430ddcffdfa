/*
 * Signals that a feature license is not unique, as a LicenseWasNotConsumedException. Create
 * fetches the message from the error lookup under this type's full name. It passes that message,
 * with the failing item's IExceptionDetail, to the protected constructor. The public string
 * constructor attaches Server.FeatureLicenseIsNotUniqueException in SOAP-ENV but carries no
 * detail.
 */
using System;
using System.Xml;
using Aras.Server.Core;

namespace Aras.Server.Licensing;

public class FeatureLicenseIsNotUniqueException : LicenseWasNotConsumedException
{
    #region Internal Methods

    internal static FeatureLicenseIsNotUniqueException Create(Core.Abstractions.Internal.IErrorLookup errLookup,
        IExceptionDetail failedItem)
    {
        return new FeatureLicenseIsNotUniqueException(
            errLookup.Lookup(typeof(FeatureLicenseIsNotUniqueException).FullName), failedItem);
    }

    #endregion

    #region Protected Constructors

    protected FeatureLicenseIsNotUniqueException(string faultMessage, IExceptionDetail failedItem)
        : base(new XmlQualifiedName("Server.LicenseWasNotConsumedException", "SOAP-ENV"),
            faultMessage, failedItem)
    {
    }

    #endregion

    #region Public Constructors

    public FeatureLicenseIsNotUniqueException()
    {
    }

    public FeatureLicenseIsNotUniqueException(string faultMessage)
        : base(new XmlQualifiedName("Server.FeatureLicenseIsNotUniqueException", "SOAP-ENV"), faultMessage)
    {
    }

    /// <summary>
    /// This constructor passes the message and inner exception to the base and sets no qualified
    /// name.
    /// </summary>
    public FeatureLicenseIsNotUniqueException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    #endregion
}
