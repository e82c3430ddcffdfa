/*
 * Read-only holder of a file selector's legacy syntax, original syntax and function result, all
 * set by the constructor.
 */
namespace Aras.Server.SSVC
{
	internal class FileSelector
	{
		internal string LegacySyntax { get; }
		internal string FunctionResult { get; }
		internal string OriginalSyntax { get; }

		internal FileSelector(string legacySyntax, string functionResult, string originalSyntax)
		{
			LegacySyntax = legacySyntax;
			OriginalSyntax = originalSyntax;
			FunctionResult = functionResult;
		}
	}
}
