/*
 * Defines a plain configuration error that derives directly from Exception, so it carries no SOAP
 * fault code.
 */
using System;

namespace Aras.Server.Core
{
	public class ServerConfigException : Exception
	{
		public ServerConfigException(string message)
			: base(message)
		{
		}

		public ServerConfigException()
		{
		}

		public ServerConfigException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
