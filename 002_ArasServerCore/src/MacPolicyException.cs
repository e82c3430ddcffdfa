/*
 * Defines the MacPolicy fault. Unlike its siblings, its message constructor passes no explicit
 * SOAP fault code.
 */
using System;

namespace Aras.Server.Core
{
	public sealed class MacPolicyException : InnovatorServerException
	{
		public MacPolicyException(string faultMessage)
			: base(faultMessage)
		{
		}

		public MacPolicyException()
		{
		}

		public MacPolicyException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
