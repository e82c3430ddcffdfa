/*
 * Defines the rejected where clause fault, whose text joins the caller's message with the inner
 * exception's message under the generic Server fault code.
 */
using System;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
	public class InvalidWhereClauseException : InnovatorServerException
	{
		public InvalidWhereClauseException(string faultMessage, Exception innerException)
			: base(new XmlQualifiedName("Server", "SOAP-ENV"), InlineInnerExceptionMessage(faultMessage, innerException), innerException)
		{
		}

		public InvalidWhereClauseException()
		{
		}

		public InvalidWhereClauseException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Puts the fault string first, followed by AppendWindowsLine's line break, then the inner
		/// message. For example, "Bad clause" with an inner "Syntax error" yields both on separate
		/// lines. Either part is skipped when it is null or empty.
		/// </summary>
		private static string InlineInnerExceptionMessage(string faultString, Exception ex)
		{
			StringBuilder messages = new StringBuilder();

			if (!string.IsNullOrEmpty(faultString))
			{
				messages.AppendWindowsLine(faultString);
			}

			if (ex != null)
			{
				messages.Append(ex.Message);
			}

			return messages.ToString();
		}
	}
}
