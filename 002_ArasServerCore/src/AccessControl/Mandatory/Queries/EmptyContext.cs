/*
 * Holds a single shared instance for queries that need no input.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal sealed class EmptyContext
	{
		private EmptyContext()
		{
		}

		public static EmptyContext Instance { get; } = new();
	}
}
