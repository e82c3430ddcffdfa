/*
 * Maps the ids that repeat relationships point to onto the current generation of the same
 * configuration, overriding the id resolution of LegacyGetItemRepeatConfigStrategy. The
 * constructor only hands its arguments to the base class; ResolveIds runs one select over the root
 * item type's table and returns a dictionary from each saved id to its current id.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core
{
    /// <summary>
    /// Nests, for each item a repeat relationship points to, the current generation of that item.
    /// </summary>
    internal class CurrentGetItemRepeatConfigStrategy : LegacyGetItemRepeatConfigStrategy
    {
        internal CurrentGetItemRepeatConfigStrategy(
            IDatabase database,
            IGetItem getItem,
            IErrorLookup errorLookup,
            XmlElement itemDom,
            IEnumerable<string> rootItemIdList,
            ItemTypeInfo rootItemType,
            string repeatPropertyName,
            ItemTypeInfo repeatItemType,
            int repeatTimes)
            : base(database, getItem, errorLookup, itemDom, rootItemIdList, rootItemType, repeatPropertyName, repeatItemType, repeatTimes)
        {
        }

        /// <summary>
        /// An id whose configuration has no row with IS_CURRENT set is left out of the result, so
        /// callers must not expect one entry per input id.
        /// </summary>
        protected override IDictionary<string, string> ResolveIds(IEnumerable<string> savedIds)
        {
            string table = InnDatabase.GetTableName(RootItemType);
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@itemIds", InnovatorDataType.text_, string.Join(",", savedIds));
            parameters.Add("@flag", InnovatorDataType.boolean_, "1");
            // The self-join pairs each saved row with the row of the same CONFIG_ID whose
            // IS_CURRENT equals @flag; for example, saved id A in configuration C whose current
            // generation is B gives A to B, and a current A gives A to A.
            string sql = "SELECT saved.[ID] [SAVED_ID], r.[ID] [RESOLVED_ID] FROM " + table + " saved INNER JOIN " + table + " r ON r.[CONFIG_ID] = saved.[CONFIG_ID] AND r.[IS_CURRENT] = @flag"
                + " WHERE saved.[ID] IN (SELECT id FROM GenerateTableOfIDs(@itemIds))";
            var result = new Dictionary<string, string>();
            IInnovatorDataSet rows = InnDatabase.ExecuteSelectCommand(sql, parameters);
            foreach (IInnovatorDataSet row in rows.Enumerate())
            {
                // The indexer is used rather than Add, so a repeated SAVED_ID overwrites the
                // earlier value instead of throwing.
                result[row.GetValue<string>("SAVED_ID")] = row.GetValue<string>("RESOLVED_ID");
            }

            return result;
        }
    }
}
