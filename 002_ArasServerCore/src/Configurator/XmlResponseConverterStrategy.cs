/*
 * Declares the XML hooks a combinations response is built from; each writes at the current
 * position of the XmlWriter it is handed.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Writes the parts of a combinations response in XML for
	/// <see cref="SolvedAssumptionToStringNotationConverter.TransformToXml{TCombination}"/>.
	/// </summary>
	internal abstract class XmlResponseConverterStrategy<TCombination> where TCombination : IEnumerable<ExpressionTerm>
	{
		internal abstract void ProcessVariable(XmlWriter xmlWriter, string variableId, int variableIndex);

		/// <summary>
		/// The key is the value's operand, and the pair's Value is its index.
		/// </summary>
		internal abstract void ProcessValue(XmlWriter xmlWriter, KeyValuePair<ITermOperand, int> value);

		internal abstract void ProcessCombination(XmlWriter xmlWriter, TCombination combination, int[] combinationIndexes);

		/// <summary>
		/// This hook and ProcessResponse write nothing unless a subclass overrides them.
		/// </summary>
		internal virtual void ProcessCombinationsMeta(XmlWriter xmlWriter)
		{
		}

		internal virtual void ProcessResponse(XmlWriter xmlWriter)
		{
		}
	}
}
