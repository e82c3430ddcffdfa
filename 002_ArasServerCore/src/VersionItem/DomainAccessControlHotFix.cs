/*
 * Supports new versions of items whose type has derived relationships under domain access control.
 * NeedToCreateTemporaryUnidrRelationships returns true when the current permission check denies
 * get access on the new version ids. CreateTemporaryUnidrRelationships copies every UNIDR row that
 * points at an old id into a row that points at the matching new id.
 * DeleteTemporaryUnidrRelationships removes rows whose destination is one of the new ids. The two
 * static methods run SQL directly on the given database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.VersionItem
{
	internal class DomainAccessControlHotFix
	{
		private readonly SqlDerivedRelationshipInfoUnderDomainAccessControlQuery
			_derivedRelationshipInfoUnderDomainAccessControlQuery;
			private readonly IPermissions _permissions;

		internal DomainAccessControlHotFix(IPermissions permissions, SqlDerivedRelationshipInfoUnderDomainAccessControlQuery derivedRelationshipInfoUnderDomainAccessControlQuery)
		{
			_derivedRelationshipInfoUnderDomainAccessControlQuery = derivedRelationshipInfoUnderDomainAccessControlQuery;
			_permissions = permissions;
		}

		internal bool NeedToCreateTemporaryUnidrRelationships(
			ItemTypeInfo itemType,
			string[] newVersionIds)
		{
			var derivedRelationshipsFamily =
				_derivedRelationshipInfoUnderDomainAccessControlQuery.Ask(
					new DerivedRelationshipInfoUnderDomainAccessControlContext(itemType.Id));
			// With no derived relationships under domain access control, the method returns false
			// without checking permissions.
			if (derivedRelationshipsFamily != null && derivedRelationshipsFamily.Any())
			{
				try
				{
					_permissions.CheckPermissions(itemType, newVersionIds, PermissionType.CanGet);
				}
				catch (InsufficientPermissionsException)
				{
					// Only insufficient permissions map to true; any other exception propagates to
					// the caller.
					return true;
				}
			}

			return false;
		}

		internal static void CreateTemporaryUnidrRelationships(
			ICacheProperties cacheProperties,
			ItemTypeInfo unidrRelationshipItemType,
			Dictionary<string, string> newIdByOldId,
			InnovatorDatabase db,
			IErrorLookup errorLookup)
		{
			foreach (var pair in newIdByOldId)
			{
				var oldId = pair.Key;
				var newId = pair.Value;
				var parameters = new InnovatorDBCommandParameterCollection();
				parameters.Add("@destinationOldId", InnovatorDataType.item_, oldId);
				parameters.Add("@destinationNewId", InnovatorDataType.item_, newId);
				// The INSERT copies every row whose destination is the old id; {0} is the table,
				// {1} the column list and {2} the select expressions.
				const string sql = @"INSERT INTO {0} ({1})
						SELECT {2}
						FROM {0}
						WHERE destination_id = @destinationOldId";

				// ID and CONFIG_ID get new id expressions from the database, DESTINATION_ID takes
				// the new id, and every other column is copied unchanged.
				var setPair = new Dictionary<string, string>
				{
					{ "ID", db.sqlNewId() },
					{ "CONFIG_ID", db.sqlNewId() },
					{ "DESTINATION_ID", "@destinationNewId" }
				};
				var columns = new List<string>();
				var columnValues = new List<string>();
				foreach (var propertyInfo in unidrRelationshipItemType.GetProperties(cacheProperties))
				{
					columns.Add(db.QuoteName(propertyInfo.Name));
					// Names are uppercased before lookup, so a property named destination_id still
					// matches DESTINATION_ID.
					if (!setPair.TryGetValue(propertyInfo.Name.ToUpperInvariant(), out var value))
					{
						value = db.QuoteName(propertyInfo.Name);
					}

					// For properties id, destination_id and source_id, the values become a new id
					// expression, @destinationNewId and the quoted source_id column.
					columnValues.Add(value);
				}

				var tableName = db.GetTableName(unidrRelationshipItemType.InstanceData);
				var updated = string.Format(CultureInfo.InvariantCulture, sql, tableName, string.Join(",", columns.ToArray()), string.Join(",", columnValues.ToArray()));
				db.ExecuteSQL(updated, parameters);
			}
		}

		internal static void DeleteTemporaryUnidrRelationships(
			string[] newVersionIds,
			InnovatorDatabase db,
			IErrorLookup errorLookup)
		{
			var tableName = db.GetTableName("unidr_Relationship");
			// ItemCriteria builds the WHERE clause on destination_id for the given ids, and its
			// parameters feed the command below.
			var itemCriteria = new ItemCriteria(errorLookup, "[destination_id]", newVersionIds);

			const string sql = @"DELETE FROM {0} WHERE {1}";

			var sqlWithTableName = string.Format(CultureInfo.InvariantCulture, sql, tableName, itemCriteria.SqlClause);
			var parameters = new InnovatorDBCommandParameterCollection(itemCriteria);
			db.ExecuteSQL(sqlWithTableName, parameters);
		}
	}
}
