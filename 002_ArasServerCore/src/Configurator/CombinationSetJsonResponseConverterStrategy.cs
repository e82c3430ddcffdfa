using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Variables are written as "id":index pairs, values as their ids in index order, and a
	/// combination as the array of value indexes by variable index, e.g. [0,1].
	/// </summary>
	internal class CombinationSetJsonResponseConverterStrategy : JsonResponseConverterStrategy<IEnumerable<ExpressionTerm>>
	{
		internal override void ProcessVariable(StringBuilder json, string variableId, int variableIndex)
		{
			json.Append(JsonConvert.ToString(variableId)).Append(':').Append(variableIndex);
		}

		internal override void ProcessValue(StringBuilder json, KeyValuePair<ITermOperand, int> value)
		{
			json.Append(JsonConvert.ToString(value.Key.GetId()));
		}

		internal override void ProcessCombination(StringBuilder json, IEnumerable<ExpressionTerm> combination, int[] combinationIndexes)
		{
			json.Append('[').Append(string.Join(",", combinationIndexes)).Append(']');
		}
	}
}
