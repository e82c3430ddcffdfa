/*
 * Keeps one value as a cacheable entry: the latest MODIFIED_ON across every Method row, with no
 * filter. GetInstance runs the select with isolation hints, and GetMaxModified returns the same
 * SQL without them. The key and the region share TypeCacheClientMethodId.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Collections;
    using Aras.Server.Core.Abstractions.Internal;

    [System.Serializable()]
    internal class ClientMethodsDates : Aras.IOME.ICacheable
    {        
        internal DateTime Value { get; set; }
        private const string TypeCacheClientMethodId = "F29AC97834104075AA42EE4984AEDC68";

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Method" }, TypeCacheClientMethodId);                
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ClientMethodsDates",
                TypeCacheClientMethodId
            };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            return "select Max([MODIFIED_ON]), 'GetAllClientMethodsMetadata' from [METHOD]" + (useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty);
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            // The select has no placeholders, so null is passed for parameters.
            return null;
        }

        internal static ClientMethodsDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            IInnovatorDataSet dataSet = iInnovatorDatabase.ExecuteSelectCommand(GetSql(iInnovatorDatabase), GetParams());
            // An aggregate over an empty table still returns one row holding NULL, so both Eof and
            // DBNull map to DateTime.MinValue. Otherwise the first column is cast to DateTime.
            var result = new ClientMethodsDates {
                Value = dataSet.Eof || Equals(dataSet[0], System.DBNull.Value) ? DateTime.MinValue : (DateTime)dataSet[0]
                };
            return result;
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[] { };
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            return GetSql(innovatorDatabase, false);
        }
    }
}
