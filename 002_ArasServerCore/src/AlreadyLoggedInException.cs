/*
 * Authentication fault for a session that is already logged in under different credentials. The
 * parameterless constructor supplies a fixed SOAP-ENV fault code and an HTML-formatted message.
 * The other two constructors pass a message and an inner exception to the base.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	/// <summary>
	/// Summary description for AlreadyLoggedInException.
	/// </summary>
	 
	public class AlreadyLoggedInException: InnovatorServerException
	{
		public AlreadyLoggedInException (): base(new XmlQualifiedName("Server.Authentication.AlreadyLoggedIn", "SOAP-ENV"), "You are already logged in with different credentials.<br/><b>Note</b>: If you are trying to log into Innovator a second time from the same client machine, you will need to do so from a new internet browser window.") {}
        public AlreadyLoggedInException(string message) : base(message) { }
        public AlreadyLoggedInException(string message, Exception exception) : base(message, exception) { }
	}
}
