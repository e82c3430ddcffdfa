/*
 * Reads a token from the SQL function [protected] getProtectionToken and caches it under one fixed
 * key. GetInstance runs the select inside ExecuteAsPrivilegedUser and returns null when the
 * function yields no row. The key, the dependency region and GetGuidsItemDependsOn are all built
 * from the same RegionTypeName and RegionId constants. As a result, the cached token is tied to
 * that region rather than to any item row.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Aras.Server.Core.DBClasses;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    [Serializable]           
    internal class FunctionProtectionTokenInfo: ICacheable
    {
        internal const string RegionId = "64C6EE9100F847C8A8FA3106CE9B663B";
        internal const string RegionTypeName = "FunctionProtectionToken";

        private FunctionProtectionTokenInfo(string tokenValue)
        {
            TokenValue = tokenValue;
        }
           
        internal string TokenValue { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            {
                RegionTypeName
            }, RegionId);
        }

        internal static ArrayList GetKey()
        {
            // No caller-supplied values appear in the key, so all callers share a single cached
            // token.
            return new ArrayList(2)
            {
                RegionTypeName,
                RegionId
            };
        }

        internal static FunctionProtectionTokenInfo GetInstance(InnovatorDatabase connection)
        {
            Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet rs = null;
            // The delegate assigns the captured rs, and rs is read after ExecuteAsPrivilegedUser
            // returns, so the select must already have run by then.
            connection.ExecuteAsPrivilegedUser(() =>
                                               {
                                                   FormattableString createSQL = $@"SELECT [protected].{"getProtectionToken".EncloseInSquareBrackets()}()";
                                                   // Formats the interpolated string with the invariant
                                                   // culture.
                                                   var sql = System.FormattableString.Invariant(createSQL);
                                                   var parameters = new InnovatorDBCommandParameterCollection();
                                                   rs = connection.ExecuteSelectCommand(sql, parameters);
                                               });

            if (rs.Eof)
                return null;

            // Takes the first column of the first row and casts it to string.
            return new FunctionProtectionTokenInfo((string) rs[0]);
        }

        /// <summary>
        /// Expose list of item ids, this item is dependent on
        /// </summary>
        /// <returns>Related ids</returns>
        /// <remarks>Implementation of ICacheable interface</remarks>
        public string[] GetGuidsItemDependsOn()
        {
            // Reports the region id instead of a row id, because the token is not loaded from any
            // item row.
            return new[]{RegionId};
        }
    }
}
