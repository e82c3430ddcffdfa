/*
 * Defines the fault for an add when no can-add permission is found. ServerExceptionFactory fills
 * its message from the failed item's type and passes the item along as details.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class PermissionsNoCanAddFoundException : InnovatorServerException
	{
		internal PermissionsNoCanAddFoundException(string faultString, IExceptionDetail failedItem)
			: base(new XmlQualifiedName("Server.PermissionsNoCanAddFoundException", "SOAP-ENV"), faultString, failedItem)
		{
		}

		public PermissionsNoCanAddFoundException()
		{
		}

		public PermissionsNoCanAddFoundException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public PermissionsNoCanAddFoundException(string message)
			: base(message)
		{
		}
	}
}
