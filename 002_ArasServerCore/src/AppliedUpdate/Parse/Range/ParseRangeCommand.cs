/*
 * Expands a range value such as "3..6" into the invariant-culture strings "3", "4", "5" and "6".
 */
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core.AppliedUpdate.Parse.Range
{
	internal class ParseRangeCommand : ICommand<ParseRangeRequest, ParseResult>
	{
		public ParseResult Execute(ParseRangeRequest context)
		{
			string[] borders = context.RangeValues.Split("..");
			// The value is rejected unless it splits into exactly two int-parsable parts with a
			// non-negative left bound strictly below the right bound, so "5..5" and "6..3" both
			// fail.
			if ((borders.Length != 2) ||
				 !int.TryParse(borders[0], out int left) ||
				 !int.TryParse(borders[1], out int right) ||
				 left >= right ||
				 left < 0)
			{
				return ParseResult.CreateErrorResult(
					"Invalid \"value\" attribute in <Iterations> tag. Value must match ascending interval expressed with regex: \"[0-9]{1,10}..[0-9]{1,10}\". Note: negative or more than 2147483647 values to define the interval are forbidden.");
			}

			return ParseResult.CreateSuccessfulResult(GetIterationsInRange(left, right));
		}

		private static string[] GetIterationsInRange(int left, int right)
		{
			// The count is right - left + 1 because both ends are included; for 3..6 that gives 4.
			return Enumerable.Range(left, right - left + 1)
						   .Select(x => x.ToString(CultureInfo.InvariantCulture))
						   .ToArray();
		}
	}
}
