/*
 * Immutable holder for the number, name and generation that the create command writes into an
 * Applied Updates item.
 */
namespace Aras.Server.Core.AppliedUpdate.Create
{
	internal class Request
	{
		public Request(string number, string name, string generation)
		{
			Number = number;
			Name = name;
			Generation = generation;
		}

		public string Number { get; }

		public string Name { get; }

		public string Generation { get; }
	}
}
