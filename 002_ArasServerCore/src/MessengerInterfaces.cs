/*
 * A factory creates a messenger for a cache segment and database if none exists; messengers send
 * strings and hand received strings to a callback.
 */
using System;

namespace Aras.Server.Core
{
	internal interface IMessenger
	{
		void Send(string message);

		void EnsureListeningStarted(Action<string> callback, Action listeningRecoveredAction);

		void Close();

		bool IsListening();
	}

	internal interface IMessengerFactory
	{
		IMessenger CreateIfNotExists(CacheSegmentType cacheSegmentType, string databaseName);
	}
}
