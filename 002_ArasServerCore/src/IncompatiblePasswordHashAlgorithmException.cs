/*
 * Authentication exception whose internal constructor sets the fault code
 * Server.Authentication.PasswordHashAlgorithmIsIncompatible and keeps the algorithm. The base
 * ToSoapFault writes the algorithm's name as password_hash_algorithm. The public constructors
 * carry no algorithm, so their faults leave it out.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    public class IncompatiblePasswordHashAlgorithmException : InnovatorServerAuthenticationException
    {
        public IncompatiblePasswordHashAlgorithmException()
        {

        }

        internal IncompatiblePasswordHashAlgorithmException(PasswordHashAlgorithm passwordHashAlgorithm, string message)
            : base(passwordHashAlgorithm, new XmlQualifiedName("Server.Authentication.PasswordHashAlgorithmIsIncompatible", "SOAP-ENV"), message)
        {
        }

        public IncompatiblePasswordHashAlgorithmException(string message)
            : base(message)
        {
        }

        public IncompatiblePasswordHashAlgorithmException(string message, Exception exception)
            : base(message, exception)
        {
        }

        public override void ToSoapFault(XmlDocument faultDom)
        {
            base.ToSoapFault(faultDom);
        }
    }
}
