using System;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Authentication fault that also reports the password hash algorithm in use.
    /// </summary>
    public class InnovatorServerAuthenticationException : InnovatorServerException
    {
        /// <summary>
        /// Stays null when a public constructor is used.
        /// </summary>
        private readonly PasswordHashAlgorithm _passwordHashAlgorithm;

        internal InnovatorServerAuthenticationException(PasswordHashAlgorithm passwordHashAlgorithm, string message)
            : this(passwordHashAlgorithm, message, null)
        {
        }

        internal InnovatorServerAuthenticationException(PasswordHashAlgorithm passwordHashAlgorithm, string message, Exception innerException)
            : this(passwordHashAlgorithm, new XmlQualifiedName("Server.Authentication.AuthenticationFailed", "SOAP-ENV"), message, null, innerException)
        {
        }

        internal InnovatorServerAuthenticationException(PasswordHashAlgorithm passwordHashAlgorithm, XmlQualifiedName faultCode, string faultString)
            : this(passwordHashAlgorithm, faultCode, faultString, null, null)
        {
        }

        /// <summary>
        /// Every internal constructor ends here and sets the algorithm.
        /// </summary>
        internal InnovatorServerAuthenticationException(PasswordHashAlgorithm passwordHashAlgorithm, XmlQualifiedName faultCode, string faultMessage, IExceptionDetail failedDetails, Exception innerException)
            : base(faultCode, faultMessage, failedDetails, innerException)
        {
            _passwordHashAlgorithm = passwordHashAlgorithm;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public InnovatorServerAuthenticationException()
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        public InnovatorServerAuthenticationException(string message) : base(message)
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public InnovatorServerAuthenticationException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Fills in the fault element of the SoapFault document.
        /// </summary>
        /// <param name="faultDom">The DomDocument to put the soap:fault element in.</param>
        public override void ToSoapFault(XmlDocument faultDom)
        {
            base.ToSoapFault(faultDom);
            // Needs a non-null algorithm; faults from the public constructors leave it out.
            if (_passwordHashAlgorithm != null)
                Soap.SetMessage(faultDom, "password_hash_algorithm", _passwordHashAlgorithm.HashAlgorithmName);
        }
    }
}
