/*
 * Wraps the raw comma-separated string that ParseCsvCommand splits and validates.
 */
namespace Aras.Server.Core.AppliedUpdate.Parse.Csv
{
	internal class ParseCsvRequest
	{
		public ParseCsvRequest(string commaSeparatedValues)
		{
			CommaSeparatedValues = commaSeparatedValues;
		}

		public string CommaSeparatedValues { get; }
	}
}
