/*
 * Carries the update number that the get query searches Applied Updates by.
 */
namespace Aras.Server.Core.AppliedUpdate.Get
{
	internal class Request
	{	
		public Request(string number)
		{
			Number = number;
		}

		public string Number { get; }
	}
}
