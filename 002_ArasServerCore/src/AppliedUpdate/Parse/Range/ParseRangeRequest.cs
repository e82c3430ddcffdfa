/*
 * Wraps the raw "left..right" string that ParseRangeCommand parses.
 */
namespace Aras.Server.Core.AppliedUpdate.Parse.Range
{
	internal class ParseRangeRequest
	{
		public ParseRangeRequest(string rangeValues)
		{
			RangeValues = rangeValues;
		}

		public string RangeValues { get; }
	}
}
