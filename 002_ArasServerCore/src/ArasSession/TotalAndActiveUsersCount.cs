/*
 * Immutable pair holding a total user count and an active user count, both set once by the
 * constructor.
 */
namespace Aras.Server.Core.ArasSession
{
	internal sealed class TotalAndActiveUsersCount
	{
		public int TotalUsersCount { get; }

		public int ActiveUsersCount { get; }

		public TotalAndActiveUsersCount(int totalUsersCount, int activeUsersCount)
		{
			TotalUsersCount = totalUsersCount;
			ActiveUsersCount = activeUsersCount;
		}
	}
}
