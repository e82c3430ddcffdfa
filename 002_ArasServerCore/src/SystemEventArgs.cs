/*
 * Event-data classes with internal constructors, so only this assembly creates them. Three carry
 * the login name given at construction, and OnAfterMainTransactionSuccessEventArgs carries
 * nothing.
 */
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
	public class OnAfterMainTransactionSuccessEventArgs
	{
		internal OnAfterMainTransactionSuccessEventArgs()
		{
		}
	}

	public class FailedLoginEventArgs
	{
		internal FailedLoginEventArgs(string loginName)
		{
			LoginName = loginName;
		}

		public string LoginName { get; }
	}

	public class LogoutEventArgs
	{
		internal LogoutEventArgs(string loginName)
		{
			LoginName = loginName;
		}

		public string LoginName { get; }
	}

	public class SuccessfulLoginEventArgs
	{
		internal SuccessfulLoginEventArgs(string loginName)
		{
			LoginName = loginName;
		}

		public string LoginName { get; }
	}
}
