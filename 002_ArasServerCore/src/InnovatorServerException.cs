/*
 * Server exception that turns into a SOAP fault document in one of two ways: as a copy of an
 * externally supplied fault XML, or as a fault built from a qualified fault code, a fault string
 * and optional details. ToSoapFault writes either form into a document and then appends any
 * IExceptionDetail as an element under the fault's detail node. Message adds an indented dump of
 * the external fault XML when one was given.
 */
using System;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// An exception from the Innovator system.
    /// </summary>
    public class InnovatorServerException : Exception
    {
        /// <summary>
        /// Set only by the detailed constructors. When null, ToSoapFault uses the general server
        /// fault code and the exception message instead.
        /// </summary>
        private readonly XmlQualifiedName _faultcode;
        private readonly string _faultstring;
        /// <summary>
        /// Non-null only after the XmlNode constructor, and in that case it takes precedence over
        /// code and string in ToSoapFault.
        /// </summary>
        private readonly XmlDocument _externalFaultDom;

        internal InnovatorServerException(XmlQualifiedName faultCode, string faultString)
            : this(faultCode, faultString, null, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public InnovatorServerException(XmlNode faultDom)
        {
            if (faultDom == null)
            {
                throw new ArgumentNullException(nameof(faultDom));
            }
            _externalFaultDom = BaseXml.CreateNewXMLDocument();
            // Reloading OuterXml gives the exception its own document, so later changes to the
            // caller's node do not affect it.
            _externalFaultDom.LoadXml(faultDom.OuterXml);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="faultCode"></param>
        /// <param name="faultMessage"></param>
        /// <param name="innerException"></param>
        protected InnovatorServerException(XmlQualifiedName faultCode, string faultMessage, Exception innerException)
            : this(faultCode, faultMessage, null, innerException)
        {
        }

        internal InnovatorServerException(XmlQualifiedName faultCode, string faultMessage, IExceptionDetail failedDetails)
            : this(faultCode, faultMessage, failedDetails, null)
        {
        }

        internal InnovatorServerException(XmlQualifiedName faultCode, string faultMessage, IExceptionDetail failedDetails, Exception innerException)
            : base(faultMessage, innerException)
        {
            _faultcode = faultCode;
            _faultstring = faultMessage;
            FailedDetails = failedDetails;
        }

        public InnovatorServerException()
        {
        }

        public InnovatorServerException(string message, Exception innerException) : base(message, innerException) { }

        public InnovatorServerException(string message) : base(message) { }

        protected virtual XmlQualifiedName FaultCode => _faultcode;

        protected virtual string FaultString => _faultstring;

        /// <summary>
        /// Creates a new document on each call.
        /// </summary>
        public virtual XmlDocument ToSoapFault()
        {
            var faultDom = BaseXml.CreateNewXMLDocument();
            ToSoapFault(faultDom);
            return faultDom;
        }

        /// <summary>
        /// Fills in the fault element of the SoapFault document.
        /// </summary>
        /// <param name="faultDom">The DomDocument to put the soap:fault element in.</param>
        public virtual void ToSoapFault(XmlDocument faultDom)
        {
            if (faultDom == null)
            {
                throw new ArgumentNullException(nameof(faultDom));
            }
            if (_externalFaultDom != null)
            {
                // LoadXml replaces the target document's contents with the stored fault.
                faultDom.LoadXml(_externalFaultDom.OuterXml);
            }
            else
            {
                XmlQualifiedName faultCode = _faultcode ?? FaultCodes.Aras_GeneralServerFault;
                string faultMessage = _faultstring ?? Message;
                Soap.SetErrorMessageStatic(faultDom, faultCode, faultMessage, null, this, false);
            }
            // Finds the detail element under Envelope/Body/Fault, accepting either the SOAP 1.1
            // envelope namespace or no namespace. FailedDetails is appended there, so the fault
            // must contain that detail element whenever details are set.
            XmlNode detailNode = faultDom.SelectSingleNode(
                "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/detail");
            if (FailedDetails != null)
            {
                detailNode.AppendChild((XmlElement)FailedDetails.ToXmlElement(faultDom));
            }
        }

        internal IExceptionDetail FailedDetails { get; }

        public override string Message
        {
            // The XmlNode constructor passes no message, so the base message is followed by the
            // fault XML.
            get { return base.Message + GetExternalFaultDom(); }
        }

        /// <summary>
        /// Subclasses can override this; the base type returns false.
        /// </summary>
        public virtual bool RethrowRequired => false;

        private string GetExternalFaultDom()
        {
            if (_externalFaultDom == null)
            {
                return string.Empty;
            }

            var stringBuilder = new StringBuilder();
            // The output is a leading line break, a header line and then the fault XML with
            // indentation.
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Xml Serialized Soap Fault:");
            var writerSettings = new XmlWriterSettings { Indent = true };
            using (var writer = XmlWriter.Create(stringBuilder, writerSettings))
            {
                _externalFaultDom.Save(writer);
                return stringBuilder.ToString();
            }
        }
    }
}
