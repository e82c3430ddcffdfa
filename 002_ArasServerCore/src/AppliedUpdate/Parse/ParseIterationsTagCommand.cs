/*
 * Turns an optional Iterations XML element into a list of iteration strings. A missing element
 * gives a successful empty list. Otherwise the type and value attributes must both be non-blank.
 * The type, compared case-insensitively, picks the injected csv or range parser, and that parser's
 * result is returned unchanged.
 */
using System;
using Aras.Server.Core.AppliedUpdate.Parse.Csv;
using Aras.Server.Core.AppliedUpdate.Parse.Range;
namespace Aras.Server.Core.AppliedUpdate.Parse
{
	internal class ParseIterationsTagCommand : ICommand<ParseIterationsTagRequest, ParseResult>
	{
		private readonly ICommand<ParseCsvRequest, ParseResult> _parseCsv;

		private readonly ICommand<ParseRangeRequest, ParseResult> _parseRange;

		public ParseIterationsTagCommand(ICommand<ParseCsvRequest, ParseResult> parseCsv, ICommand<ParseRangeRequest, ParseResult> parseRange)
		{
			_parseCsv = parseCsv;
			_parseRange = parseRange;
		}

		public ParseResult Execute(ParseIterationsTagRequest context)
		{
			// A missing tag is not an error, so callers get an empty list rather than a failure.
			if (context.IterationsTag == null)
				return ParseResult.CreateSuccessfulResult(Array.Empty<string>());

			string value = context.IterationsTag.Attributes?["value"]?.Value;
			string type = context.IterationsTag.Attributes?["type"]?.Value;
			// type is checked before value, so when both are blank only the type error is
			// reported.
			if (string.IsNullOrWhiteSpace(type))
				return ParseResult.CreateErrorResult("Invalid <Iterations> tag. \"type\" attribute cannot be empty.");

			if (string.IsNullOrWhiteSpace(value))
				return ParseResult.CreateErrorResult("Invalid <Iterations> tag. \"value\" attribute cannot be empty.");

			ParseResult parseResult;
			// Any other type, such as "list", returns an error without parsing value.
			switch (type.ToUpperInvariant())
			{
				case "CSV":
					parseResult = _parseCsv.Execute(new ParseCsvRequest(value));
					break;
				case "RANGE":
					parseResult = _parseRange.Execute(new ParseRangeRequest(value));
					break;
				default:
					parseResult = ParseResult.CreateErrorResult("Invalid \"type\" attribute in <Iterations> tag, \"csv\" or \"range\" is expected.");
					break;
			}

			return parseResult;
		}
	}
}
