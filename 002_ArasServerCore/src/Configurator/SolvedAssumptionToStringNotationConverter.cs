/*
 * Serializes solved combinations, each a sequence of terms, into an XML document or a JSON string,
 * with the formatting of each part delegated to a strategy object. Both methods take variables,
 * the left operand ids, from the first combination and index them in order of first appearance.
 * Each distinct right operand gets a value index in order of first appearance across all
 * combinations, and every combination is described as an array of value indexes by variable index.
 * The value list is only complete after the last combination, so both methods leave a slot in the
 * meta section and fill it at the end.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;

#nullable enable

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Converter class for transforming solved assumption collection to some string notation
    /// </summary>
    internal static class SolvedAssumptionToStringNotationConverter
    {
        internal static XmlDocument TransformToXml<TCombination>(IEnumerable<IEnumerable<ExpressionTerm>> combinations, XmlResponseConverterStrategy<TCombination> responseConverterStrategy)
            where TCombination : IEnumerable<ExpressionTerm>
        {
            XmlDocument xmlDocument = Aras.Net.XmlHelper.CreateXmlDocument();
            XmlNode rootNode = xmlDocument.AppendChild(xmlDocument.CreateElement("Result"));
            // Becomes true on the first combination; the meta section and the combinations element
            // are written only then, so an empty input leaves just an empty Result element.
            bool notEmptyResult = false;

            // Declared outside the writer block because it is read again after that writer is
            // closed, to fill the values element.
            Dictionary<ITermOperand, int> distinctCombinationValues = new Dictionary<ITermOperand, int>();

            using (XmlWriter xmlWriter = rootNode.CreateNavigator().AppendChild())
            {
                Dictionary<string, int> distinctCombinationVariables = new Dictionary<string, int>();
                int distinctCombinationVariableCount = 0;
                int distinctCombinationValueCount = 0;
                foreach (IEnumerable<ExpressionTerm> combination in combinations)
                {
                    if (!notEmptyResult)
                    {
                        notEmptyResult = true;
                        xmlWriter.WriteStartElement("combinations-meta");
                        xmlWriter.WriteStartElement("variables");
                        // Variables come only from the first combination; a later combination with
                        // a left operand id not seen here fails the dictionary lookup below with
                        // KeyNotFoundException.
                        foreach (var term in combination)
                        {
                            string termOperandLeftId = term.OperandLeft.GetId();
                            if (!distinctCombinationVariables.ContainsKey(termOperandLeftId))
                            {
                                int currentVariableIndex = distinctCombinationVariableCount++;
                                distinctCombinationVariables.Add(termOperandLeftId, currentVariableIndex);
                                responseConverterStrategy.ProcessVariable(xmlWriter, termOperandLeftId, currentVariableIndex);
                            }
                        }

                        xmlWriter.WriteEndElement();

                        // Empty placeholder, filled after all combinations are processed.
                        xmlWriter.WriteElementString("values", null);

                        responseConverterStrategy.ProcessCombinationsMeta(xmlWriter);

                        xmlWriter.WriteEndElement();

                        distinctCombinationVariableCount = distinctCombinationVariables.Count;
                        xmlWriter.WriteStartElement("combinations");
                    }

                    // Example: for {Color=Red, Size=L} then {Color=Blue, Size=L}, variables are
                    // Color 0 and Size 1, values Red 0, L 1 and Blue 2, and the arrays are [0, 1]
                    // then [2, 1]. A variable with no term in a combination keeps the default 0.
                    int[] combinationIndexes = new int[distinctCombinationVariableCount];
                    foreach (var term in combination)
                    {
                        string termOperandLeftId = term.OperandLeft.GetId();
                        int termVariableIndex = distinctCombinationVariables[termOperandLeftId];

                        int currentValueIndex;
                        ITermOperand termRightOperand = term.OperandRight;
                        if (!distinctCombinationValues.ContainsKey(termRightOperand))
                        {
                            int valueIndex = distinctCombinationValueCount++;
                            currentValueIndex = valueIndex;
                            distinctCombinationValues.Add(termRightOperand, currentValueIndex);
                        }
                        else
                        {
                            currentValueIndex = distinctCombinationValues[termRightOperand];
                        }

                        combinationIndexes[termVariableIndex] = currentValueIndex;
                    }

                    // Each combination must actually be a TCombination, or the cast throws
                    // InvalidCastException.
                    responseConverterStrategy.ProcessCombination(xmlWriter, (TCombination)combination, combinationIndexes);
                }

                if (notEmptyResult)
                {
                    responseConverterStrategy.ProcessResponse(xmlWriter);
                    // Closes the combinations element opened with the meta section.
                    xmlWriter.WriteEndElement();
                }
            }

            // The writer has been disposed by now, committing its nodes to the document, so the
            // values element can be found and appended to.
            if (notEmptyResult)
            {
                var combinationValuesNode = rootNode.SelectSingleNode("combinations-meta/values");
                using (XmlWriter metaAppender = combinationValuesNode.CreateNavigator().AppendChild())
                {
                    foreach (KeyValuePair<ITermOperand, int> autoIncrementedTermValues in distinctCombinationValues)
                    {
                        // Each entry pairs the operand with its value index, so the strategy can
                        // write the index along with the value.
                        responseConverterStrategy.ProcessValue(metaAppender, autoIncrementedTermValues);
                    }
                }
            }

            return xmlDocument;
        }

        internal static string TransformToJson<TCombination>(IEnumerable<IEnumerable<ExpressionTerm>> combinations, JsonResponseConverterStrategy<TCombination> responseConverterStrategy)
            where TCombination : IEnumerable<ExpressionTerm>
        {
            Dictionary<string, int> distinctCombinationVariables = new Dictionary<string, int>();
            Dictionary<ITermOperand, int> distinctCombinationValues = new Dictionary<ITermOperand, int>();
            int distinctCombinationVariableCount = 0;
            int distinctCombinationValueCount = 0;
            bool notEmptyResult = false;

            StringBuilder combinationsJson = new StringBuilder();

            combinationsJson.Append('{');

            foreach (IEnumerable<ExpressionTerm> combination in combinations)
            {
                if (!notEmptyResult)
                {
                    notEmptyResult = true;

                    combinationsJson.Append(@"""combinations-meta"":{");
                    combinationsJson.Append(@"""variables"":{");
                    foreach (var term in combination)
                    {
                        string termOperandLeftId = term.OperandLeft.GetId();
                        if (!distinctCombinationVariables.ContainsKey(termOperandLeftId))
                        {
                            // A comma goes before every variable after the first to keep the JSON
                            // object well formed.
                            if (distinctCombinationVariableCount > 0)
                            {
                                combinationsJson.Append(',');
                            }

                            distinctCombinationVariables.Add(termOperandLeftId, distinctCombinationVariableCount++);
                            responseConverterStrategy.ProcessVariable(combinationsJson, termOperandLeftId, distinctCombinationVariables[termOperandLeftId]);
                        }
                    }

                    combinationsJson.Append("},");

                    combinationsJson.Append(@"""values"":[");

                    // Write values later when all values are processed
                    combinationsJson.Append(@"#values#");

                    combinationsJson.Append(']');

                    // Strategy meta is written after the values array, still inside the
                    // combinations-meta object.
                    responseConverterStrategy.ProcessCombinationsMeta(combinationsJson);
                    combinationsJson.Append("},");

                    combinationsJson.Append(@"""combinations"":");

                    // combinations output
                    combinationsJson.Append('[');

                    distinctCombinationVariableCount = distinctCombinationVariables.Count;
                }
                else
                {
                    // A comma before every combination after the first separates the array
                    // elements.
                    combinationsJson.Append(',');
                }


                int[] combinationIndexes = new int[distinctCombinationVariableCount];
                foreach (var term in combination)
                {
                    string termOperandLeftId = term.OperandLeft.GetId();
                    int termVariableIndex = distinctCombinationVariables[termOperandLeftId];
                    int currentValueIndex;
                    ITermOperand termRightOperand = term.OperandRight;
                    if (!distinctCombinationValues.ContainsKey(termRightOperand))
                    {
                        int valueIndex = distinctCombinationValueCount++;
                        currentValueIndex = valueIndex;
                        distinctCombinationValues.Add(termRightOperand, currentValueIndex);
                    }
                    else
                    {
                        currentValueIndex = distinctCombinationValues[termRightOperand];
                    }

                    combinationIndexes[termVariableIndex] = currentValueIndex;
                }

                responseConverterStrategy.ProcessCombination(combinationsJson, (TCombination)combination, combinationIndexes);
            }

            // The combinations array is opened only for a non-empty result, so it is closed only
            // then.
            if (notEmptyResult)
            {
                combinationsJson.Append(']');
            }

            // ProcessResponse runs even with no combinations, in which case the output is only the
            // braces around whatever the strategy writes.
            responseConverterStrategy.ProcessResponse(combinationsJson);
            combinationsJson.Append('}');

            // At least one variable means at least one value, so valuesJson ends with a comma that
            // ToString(0, Length - 1) trims; e.g. values A and B become A,B in place of the
            // placeholder.
            if (distinctCombinationVariableCount > 0)
            {
                StringBuilder valuesJson = new StringBuilder();
                foreach (KeyValuePair<ITermOperand, int> autoIncrementedTermValues in distinctCombinationValues)
                {
                    responseConverterStrategy.ProcessValue(valuesJson, autoIncrementedTermValues);
                    valuesJson.Append(',');
                }

                combinationsJson.Replace("#values#", valuesJson.ToString(0, valuesJson.Length - 1));
            }

            return combinationsJson.ToString();
        }
    }
}
