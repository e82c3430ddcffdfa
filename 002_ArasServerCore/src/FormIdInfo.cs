/*
 * Looks up the id of a Form by its name and wraps that id so it can be cached. GetInstance queries
 * FORM with the name passed as a parameter and throws ItemNotFoundException when no row matches.
 * The cache key is built from the name. The dependency covers the "Form" item type without a
 * region id, and GetGuidsItemDependsOn returns the single id that was found.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections;
using System.Globalization;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    #region . Classes.

    [Serializable]           
    internal class FormIdInfo: ICacheable
    {
        private FormIdInfo(IInnovatorDataSet rs)
        {
            // Reads the current row without calling MoveNext, so if several forms share the name,
            // only the first returned row is used.
            Id = rs.GetValue<string>("id") ?? string.Empty;
        }

        public string Id { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            {
                "Form"
            });
        }

        internal static ArrayList GetKey(string name)
        {
            return new ArrayList(3)
            {
                "GetFormIdByName",
                name
            };
        }

        internal static FormIdInfo GetInstance(string name, IInnovatorDatabase connection, IErrorLookup errorLookup)
        {
            // The name goes in as the @name parameter rather than being joined into the SQL text.
            string SQL = string.Format(CultureInfo.InvariantCulture, "SELECT id FROM {0}{1} WHERE name = @name", connection.GetTableName("FORM"), connection.GetIsolationLevelSqlHintsForCacheQueries());

            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@name", InnovatorDataType.string_, name);

            var rs = connection.ExecuteSelectCommand(SQL, parameters);
     
            if (rs.Eof)
            {
                throw ItemNotFoundException.Create(errorLookup, new FailedItemDetails("Form", CriteriaType.Name, name));
            }

            return new FormIdInfo(rs);
        }

        /// <summary>
        /// Expose list of item ids, this item is dependent on
        /// </summary>
        /// <returns>Related ids</returns>
        /// <remarks>Implementation of ICacheable interface</remarks>
        public string[] GetGuidsItemDependsOn()
        {
            return [Id];
        }
    }
}
#endregion
