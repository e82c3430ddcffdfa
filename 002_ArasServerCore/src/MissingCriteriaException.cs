/*
 * Defines the missing criteria fault. The message-only constructor and the internal
 * message-plus-details constructor both use the Server.MissingCriteriaException SOAP fault code.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class MissingCriteriaException : InnovatorServerException
	{
		public MissingCriteriaException(string faultMessage)
			: base(new XmlQualifiedName("Server.MissingCriteriaException", "SOAP-ENV"), faultMessage)
		{
		}

			/// <summary>
			/// Use this constructor when the failing item's details should travel with the fault.
			/// </summary>
			internal MissingCriteriaException(string faultString, IExceptionDetail itemDetails)
			: base(new XmlQualifiedName("Server.MissingCriteriaException", "SOAP-ENV"), faultString, itemDetails)
			{
			}

		public MissingCriteriaException()
		{
		}

		public MissingCriteriaException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
		}
}
