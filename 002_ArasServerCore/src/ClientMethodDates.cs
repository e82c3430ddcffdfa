/*
 * Loads the name, id and modified date of each current JavaScript Method row and keeps them as a
 * cacheable list packed by CacheHelper.PackItemsMetadata. GetKey and GetItemTypeDependencies both
 * carry TypeCacheClientMethodId, so the cache key and the Method item type region refer to one
 * entry. GetMaxModified reuses the same select, without isolation hints, as a subquery and returns
 * its latest date.
 */
namespace Aras.Server.Core
{
    using System.Collections;
    using System.Collections.Generic;
    using Aras.Server.Core.Abstractions.Internal;

    [System.Serializable()]
    internal class ClientMethodDates : Aras.IOME.ICacheable
    {        
        /// <summary>
        /// Filled once by GetInstance from the packed query result.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }
        /// <summary>
        /// Shared by GetItemTypeDependencies and GetKey; changing it in only one of them would
        /// separate the key from its region.
        /// </summary>
        private const string TypeCacheClientMethodId = "6E02B71E7A6E4FF38A9866C27837906D";

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Method" }, TypeCacheClientMethodId);                
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ClientMethodDates",
                TypeCacheClientMethodId
            };
        }

        internal static ClientMethodDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ClientMethodDates()
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSql(iInnovatorDatabase), GetParams()))
            };
        }
		
		/// <summary>
		/// Returns an empty array, so this entry reports no individual item ids.
		/// </summary>
		public string[] GetGuidsItemDependsOn()
		{
			return new string[]{};
		}

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            // Hints are switched off for the inner select; the outer query puts the literal
            // 'Method' as a second column beside the maximum date.
            return "SELECT max(res.maxModon), 'Method' from (" + GetSql(innovatorDatabase, false) + ") as res";
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            // Isolation hints go between the table name and the WHERE clause. The @int_one and
            // @str_JavaScript placeholders are filled only by GetParams, so the two must be passed
            // together.
            return @"
select [NAME], [ID], [MODIFIED_ON] maxModon
from [METHOD]" + (useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty) +
@"
where [IS_CURRENT] = @int_one and [METHOD_TYPE] = @str_JavaScript";
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            return new InnovatorDBCommandParameterCollection
            {
                { "@int_one", InnovatorDataType.integer_, 1 },
                { "@str_JavaScript", InnovatorDataType.string_, "JavaScript" }
            };
        }        
    }
}
