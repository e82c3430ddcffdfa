/*
 * Server fault for an activity that has already been cloned. Only the faultMessage constructor
 * attaches a SOAP-ENV qualified fault code; the other two pass straight to the base.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	/// <summary>
	/// Summary description for ActivityIsClonedAlreadyException.
	/// </summary>

	public class ActivityIsClonedAlreadyException: InnovatorServerException
	{
		public ActivityIsClonedAlreadyException(string faultMessage): base(new XmlQualifiedName("Server.ActivityIsClonedAlreadyException", "SOAP-ENV"), faultMessage) {}
		public ActivityIsClonedAlreadyException() {}
		public ActivityIsClonedAlreadyException(string message, Exception exception):base(message, exception){}
	}
}
