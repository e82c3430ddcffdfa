/*
 * Reads the SSVC preference row that belongs to an identity's preference and caches it per
 * identity. GetInstance joins SSVC_PREFERENCES to PREFERENCE and builds an instance from the first
 * row. It returns null when the identity has no row. GetKey includes the identity id, so each
 * identity gets its own entry.
 */
using System;
using System.Collections;
using System.Data;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
	[Serializable]
	internal class SsvcPreferenceInfo : Aras.IOME.ICacheable
	{
		private const string SsvcPreferenceInfoCacheId = "4DA7AD2EDE4C49C1B3C86F710202AACB";

		public string Id { get; private set; }

		public bool UseLegacy3dViewFiles { get; private set; }

		public string SourceId { get; private set; }

		public string IdentityId { get; private set; }

		internal SsvcPreferenceInfo(IInnovatorDataSet rs)
		{
			// A null ID or SOURCE_ID becomes an empty string.
			this.Id = rs.GetValue<string>("ID") ?? string.Empty;
			int useLegacy3dViewFilesInt = Conversions.ToInteger(rs["USE_LEGACY_3D_VIEW_FILES", 0]);
			// Only exactly 1 sets the flag; 0 or 2 leave it false.
			this.UseLegacy3dViewFiles = useLegacy3dViewFilesInt == 1;
			this.SourceId = rs.GetValue<string>("SOURCE_ID") ?? string.Empty;
		}

		public string[] GetGuidsItemDependsOn()
		{
			return new string[] { Id };
		}

		internal static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(
				new string[] { "SSVC_Preferences" }, SsvcPreferenceInfoCacheId);
		}

		internal static ArrayList GetKey(string identityId)
		{
			return new ArrayList { "GetSsvcPreferenceInfoByIdentityFromCache", identityId, SsvcPreferenceInfoCacheId };
		}

		internal static SsvcPreferenceInfo GetInstance(string identityId, InnovatorDatabase connection)
		{
			SsvcPreferenceInfo ssvcPreferenceInfo = null;
			string sql =
				"SELECT \tssvc_pref.[ID],\tssvc_pref.[SOURCE_ID],\tssvc_pref.[USE_LEGACY_3D_VIEW_FILES] FROM [SSVC_PREFERENCES] as ssvc_pref"
 + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + " INNER JOIN [PREFERENCE] as pref "
 +  connection.GetIsolationLevelSqlHintsForCacheQueries(true) 
 + " ON (ssvc_pref.[SOURCE_ID] = pref.[ID]) WHERE pref.[IDENTITY_ID] = @identity_id";
			var parameterCollection = new InnovatorDBCommandParameterCollection();
			parameterCollection.Add("@identity_id", InnovatorDataType.item_, identityId);
			// The using block disposes the result set before the method returns.
			using (var rs = connection.ExecuteSelectCommand(sql, parameterCollection))
			{
				// Only the first matching row is read; any further rows are ignored.
				if (!rs.Eof)
				{
					ssvcPreferenceInfo = new SsvcPreferenceInfo(rs);
					// IdentityId is not among the selected columns, so it is set here after
					// construction.
					ssvcPreferenceInfo.IdentityId = identityId;
				}
			}
			return ssvcPreferenceInfo;
		}
	}
}
