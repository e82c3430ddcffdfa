/*
 * Declares the JSON hooks a combinations response is built from; each appends text to the
 * StringBuilder it is handed.
 */
using System.Collections.Generic;
using System.Text;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Writes the parts of a combinations response in JSON for
	/// <see cref="SolvedAssumptionToStringNotationConverter.TransformToJson{TCombination}"/>.
	/// </summary>
	internal abstract class JsonResponseConverterStrategy<TCombination> where TCombination : IEnumerable<ExpressionTerm>
	{
		internal abstract void ProcessVariable(StringBuilder json, string variableId, int variableIndex);

		/// <summary>
		/// The key is the value's operand, and the pair's Value is its index.
		/// </summary>
		internal abstract void ProcessValue(StringBuilder json, KeyValuePair<ITermOperand, int> value);

		internal abstract void ProcessCombination(StringBuilder json, TCombination combination, int[] combinationIndexes);

		/// <summary>
		/// This hook and ProcessResponse do nothing unless a subclass overrides them.
		/// </summary>
		internal virtual void ProcessCombinationsMeta(StringBuilder json)
		{
		}

		internal virtual void ProcessResponse(StringBuilder json)
		{
		}
	}
}
