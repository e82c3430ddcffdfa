/*
 * Exception for a license that was not consumed, tagged with the SOAP fault code
 * Server.LicenseWasNotConsumedException in the SOAP-ENV namespace. Create takes its message from
 * the error lookup and attaches the failing item.
 */
using System;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
    ///<summary>
    /// The exception thrown when the license was not consumed.
    ///</summary>
    public class LicenseWasNotConsumedException : InnovatorServerException
    {
        /// <summary>
        /// Looks the message up under this exception's full type name.
        /// </summary>
        internal static LicenseWasNotConsumedException Create(
            IErrorLookup errLookup,
            IExceptionDetail failedItem)
        {
            return new LicenseWasNotConsumedException(
                errLookup.Lookup("Aras.Server.Licensing.LicenseWasNotConsumedException"),
                failedItem);
        }

        ///<summary>
        /// The constructor
        ///</summary>
        ///<param name="faultMessage">The fault message</param>
        ///<param name="failedItem">The failed license</param>
        protected LicenseWasNotConsumedException(
                string faultMessage,
                IExceptionDetail failedItem
            ) : base(
                new XmlQualifiedName("Server.LicenseWasNotConsumedException", "SOAP-ENV"),
                faultMessage,
                failedItem) { }
        
        /// <summary>
        /// This constructor and the inner-exception one set no fault code. The message-only and
        /// protected constructors fix it to Server.LicenseWasNotConsumedException.
        /// </summary>
        public LicenseWasNotConsumedException() { }

        public LicenseWasNotConsumedException(string faultMessage) : base(new XmlQualifiedName("Server.LicenseWasNotConsumedException", "SOAP-ENV"), faultMessage) { }

        public LicenseWasNotConsumedException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// These internal constructors let the caller choose any fault code in place of the fixed
        /// one.
        /// </summary>
        internal LicenseWasNotConsumedException(XmlQualifiedName faultCode, string faultMessage) : base(faultCode, faultMessage) { }
        internal LicenseWasNotConsumedException(XmlQualifiedName faultCode, string faultMessage, IExceptionDetail failedDetails) : base(faultCode, faultMessage, failedDetails) { }
    }
}
