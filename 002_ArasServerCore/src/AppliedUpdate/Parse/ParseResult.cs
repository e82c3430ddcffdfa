/*
 * Outcome of iteration parsing, created only through the two factories. A success sets Iterations
 * and leaves ErrorMessage null; an error sets ErrorMessage and leaves Iterations null.
 * IsSuccessful tells which case applies.
 */
namespace Aras.Server.Core.AppliedUpdate.Parse
{
	internal class ParseResult
	{
		public static ParseResult CreateSuccessfulResult(string[] iterations)
		{
			return new ParseResult
			{
				IsSuccessful = true,
				Iterations = iterations
			};
		}

		public static ParseResult CreateErrorResult(string errorMessage)
		{
			return new ParseResult
			{
				IsSuccessful = false,
				ErrorMessage = errorMessage
			};
		}

		private ParseResult()
		{
		}

		public string[] Iterations { get; private set; }

		public bool IsSuccessful { get; private set; }

		public string ErrorMessage { get; private set; }
	}
}
