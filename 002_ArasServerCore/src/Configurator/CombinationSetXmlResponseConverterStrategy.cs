/*
 * Fills in the XML hooks for a combinations response; each part goes out as elements at the
 * writer's current position, and the combination's terms are never read, only their indexes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// A variable is written as &lt;variable index="0"&gt;id&lt;/variable&gt;, a value likewise, and a
	/// combination as the value indexes by variable index, e.g. &lt;combination&gt;0,1&lt;/combination&gt;.
	/// </summary>
	internal class CombinationSetXmlResponseConverterStrategy : XmlResponseConverterStrategy<IEnumerable<ExpressionTerm>>
	{
		internal override void ProcessVariable(XmlWriter xmlWriter, string variableId, int variableIndex)
		{
			WriteIndexed(xmlWriter, "variable", variableIndex, variableId);
		}

		internal override void ProcessValue(XmlWriter xmlWriter, KeyValuePair<ITermOperand, int> value)
		{
			// The pair's Value is the value's index, so a value with index 2 gets index="2".
			WriteIndexed(xmlWriter, "value", value.Value, value.Key.GetId());
		}

		internal override void ProcessCombination(XmlWriter xmlWriter, IEnumerable<ExpressionTerm> combination, int[] combinationIndexes)
		{
			// An empty index array gives an empty combination element.
			xmlWriter.WriteElementString("combination", string.Join(",", combinationIndexes));
		}

		private static void WriteIndexed(XmlWriter xmlWriter, string name, int index, string id)
		{
			xmlWriter.WriteStartElement(name);
			// Invariant culture keeps the index text independent of the server's culture settings.
			xmlWriter.WriteAttributeString("index", index.ToString(CultureInfo.InvariantCulture));
			// WriteString escapes any markup characters in the id.
			xmlWriter.WriteString(id);
			xmlWriter.WriteEndElement();
		}
	}
}
