/*
 * Result of the create command: the row count that ExecuteSQL returned for the batch.
 */
namespace Aras.Server.Core.Application.IdentityList.CreateIfNotExists
{
	internal class Response
	{
		public Response(int numberOfRowsUpdated)
		{
			NumberOfRowsUpdated = numberOfRowsUpdated;
		}

		public int NumberOfRowsUpdated { get; }
	}
}
