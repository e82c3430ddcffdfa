/*
 * Builds MacCondition values from either an IOM item or a database row. Both overloads fill the
 * same five fields: the item by its id and lowercase property names, the row by uppercase column
 * names.
 */
using Aras.Server.Core.Abstractions.Internal;
using IomItem = Aras.IOM.Item;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal static class MacConditionMapper
    {
        public static MacCondition Map(IomItem macConditionItem)
        {
            return new MacCondition(
                macConditionItem.getID(),
                macConditionItem.getProperty("ref_id"),
                macConditionItem.getProperty("name"),
                macConditionItem.getProperty("description"),
                macConditionItem.getProperty("condition_xml")
            );
        }


        public static MacCondition Map(IInnovatorDataSet macConditionDataSet)
        {
            // Each column is read with an as-cast, so a non-string value becomes null instead of
            // throwing; a null ID or REF_ID makes the result report IsEmpty.
            return new MacCondition(
                macConditionDataSet["ID"] as string,
                macConditionDataSet["REF_ID"] as string,
                macConditionDataSet["NAME"] as string,
                macConditionDataSet["DESCRIPTION"] as string,
                macConditionDataSet["CONDITION_XML"] as string
            );
        }
    }
}
