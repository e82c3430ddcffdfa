/*
 * Defines the replication fault. The message constructor and the constructor taking an item share
 * one fault code; the latter takes its text from the item's error string.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class ReplicationException : InnovatorServerException
	{
		/// <summary>
		/// A new qualified name is built on each read.
		/// </summary>
		internal static XmlQualifiedName FaultCodeValue
		{
			get
			{
				return new XmlQualifiedName("Aras.Server.Replication.ReplicationException", "SOAP-ENV");
			}
		}

		public ReplicationException(string faultMessage)
			: base(FaultCodeValue, faultMessage)
		{
		}

		internal ReplicationException(Aras.IOM.Item item)
			: base(FaultCodeValue, item.getErrorString())
		{
		}

		public ReplicationException()
		{
		}

		public ReplicationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
