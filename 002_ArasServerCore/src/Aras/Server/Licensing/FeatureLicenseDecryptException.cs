/*
 * Signals that a feature license could not be decrypted, as a LicenseWasNotConsumedException.
 * Create looks up the message by this type's full name, with no extra arguments. It then hands
 * that message and the failing item's IExceptionDetail to the protected constructor. That
 * constructor and the public string constructor both attach Server.FeatureLicenseDecryptException
 * in the SOAP-ENV namespace.
 */
using System;
using System.Xml;
using Aras.Server.Core;

namespace Aras.Server.Licensing;

public class FeatureLicenseDecryptException : LicenseWasNotConsumedException
{
    #region Public Constructors

    public FeatureLicenseDecryptException() { }

    #endregion

    #region Internal Methods

    internal static FeatureLicenseDecryptException Create(Core.Abstractions.Internal.IErrorLookup errLookup,
        IExceptionDetail failedItem)
    {
        return new FeatureLicenseDecryptException(
            errLookup.Lookup(typeof(FeatureLicenseDecryptException).FullName), failedItem);
    }

    #endregion

    #region Protected Constructors

    /// <summary>
    /// This constructor is protected, so outside the type an instance carrying an IExceptionDetail
    /// comes only from Create or from a subclass.
    /// </summary>
    protected FeatureLicenseDecryptException(string faultMessage, IExceptionDetail failedItem)
        : base(new XmlQualifiedName("Server.FeatureLicenseDecryptException", "SOAP-ENV"), faultMessage, failedItem)
    {
    }

    #endregion

    #region Public Constructors

    public FeatureLicenseDecryptException(string faultString)
        : base(new XmlQualifiedName("Server.FeatureLicenseDecryptException", "SOAP-ENV"), faultString)
    {
    }

    public FeatureLicenseDecryptException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
    #endregion
}
