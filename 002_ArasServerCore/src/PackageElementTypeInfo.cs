/*
 * Loads the distinct ELEMENT_TYPE values from the PACKAGEELEMENT table into a string set and wraps
 * it for caching. GetInstance builds and runs the SQL. The static key and dependency methods share
 * RegionId, and the entry lists no item ids of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core
{
	[Serializable()]
	internal class PackageElementTypeInfo : ICacheable
	{
		///<summary>
		/// ID is regionId
		///</summary>
		internal const string RegionId = "3FEA31390AEF405A988C63677845DCB7";

		private const string ElementTypeColumnName = "ELEMENT_TYPE";
		private const string PackageElementTableName = "PACKAGEELEMENT";

		private readonly HashSet<string> _elementTypeName;

		public PackageElementTypeInfo(HashSet<string> elementTypeName)
		{
			_elementTypeName = elementTypeName;
		}

		/// <summary>
		/// Returns the set given to the constructor itself, not a copy.
		/// </summary>
		public HashSet<string> ElementTypeName { get { return _elementTypeName; } }

		public string[] GetGuidsItemDependsOn()
		{
			// Empty, so RegionId in GetItemTypeDependencies is the entry's only link to data.
			return Array.Empty<string>();
		}

		internal static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(
				new[] { "PackageElement" },
				RegionId);
		}

		internal static ArrayList/*<Object>*/ GetKey()
		{
			return new ArrayList {"GetPackageElementTypeInfo", RegionId};
		}

		internal static PackageElementTypeInfo GetInstance(IInnovatorDatabase connection)
		{
			System.Text.StringBuilder sqlBuilder = new System.Text.StringBuilder();

			sqlBuilder.Append("SELECT DISTINCT ").Append(ElementTypeColumnName);
			sqlBuilder.Append(" FROM INNOVATOR.").Append(PackageElementTableName);
			// The isolation-level hint follows the table name, separated by a space.
			sqlBuilder.Append(" ").Append(connection.GetIsolationLevelSqlHintsForCacheQueries(true));

			var dataSet = connection.ExecuteSelectCommand(sqlBuilder.ToString(), null).Enumerate();
			IEnumerable<string> queryResult =
				from ds in dataSet select ds.GetValue<string>(ElementTypeColumnName);
			// The HashSet uses the default ordinal string comparer, so values that differ only in
			// case stay separate.
			return new PackageElementTypeInfo(new HashSet<string>(queryResult));
		}
	}
}
