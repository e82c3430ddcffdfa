/*
 * Splits an Iterations csv value on commas and trims each piece. It accepts the list only if every
 * piece is non-empty, at most 16 characters long and unique, and otherwise returns an error
 * result.
 */
using System.Collections.Generic;
using System.Linq;
namespace Aras.Server.Core.AppliedUpdate.Parse.Csv
{
	internal class ParseCsvCommand : ICommand<ParseCsvRequest, ParseResult>
	{
		private const int MaximumCsvItemLength = 16;
		public ParseResult Execute(ParseCsvRequest context)
		{
			string[] iterations = context.CommaSeparatedValues
									   .Split(',')
									   .Select(x => x.Trim())
									   .ToArray();

			// Duplicates are judged after trimming and case-sensitively, so "a, a" fails while
			// "a,A" passes; a trailing comma, as in "1,2,", leaves an empty last piece and fails.
			if (HasDuplicates(iterations) ||
				 iterations.Any(x => x.Length > MaximumCsvItemLength || x.Length == 0))
			{
				return ParseResult.CreateErrorResult("Invalid \"value\" attribute in <Iterations> tag." +
				" Each comma-separated iteration value should be unique, less or equal than 16 symbols, not empty string.");
			}

			return ParseResult.CreateSuccessfulResult(iterations);
		}

		private static bool HasDuplicates(IReadOnlyCollection<string> iterations)
		{
			return !(iterations.Count == iterations.Distinct()
													.Count());
		}
	}
}
