/*
 * Resolves identities, aliases and members through the shared cache in the Metadata segment.
 * GetIdentityInfo has no entry of its own. It fetches the whole cached IdentitiesInfo through the
 * private GetIdentities and looks the value up in its id or name dictionary, so every identity
 * lookup shares one cached load.
 */
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core {
	interface ICacheIdentity {
		IdentityInfo GetIdentityInfo(CriteriaType criteriaType, string criteriaValue, bool throwException);
		AliasesInfo GetAliases();
		MembersInfo GetMembers();
	}


	[CacheDependency(CacheSegmentType.Metadata, typeof(AliasesInfo), nameof(AliasesInfo.GetItemTypeDependencies))]
	[CacheDependency(CacheSegmentType.Metadata, typeof(MembersInfo), nameof(MembersInfo.GetItemTypeDependencies))]
	[CacheDependency(CacheSegmentType.Metadata, typeof(IdentitiesInfo), nameof(IdentitiesInfo.GetItemTypeDependencies))]
	class CacheIdentity : ICacheIdentity {
		readonly ICache _cache;
		readonly IDatabase _database;

		public CacheIdentity(ICache cache, IDatabase database) {
			_cache = cache;
			_database = database;
		}

		public IdentityInfo GetIdentityInfo(CriteriaType criteriaType, string criteriaValue, bool throwException) {
			IdentitiesInfo identitiesInfo = GetIdentities();
			IDictionary<string, IdentityInfo> identityInfos;
			string notFoundMessage;
			// Only Id and Name are handled; any other criteria type throws
			// ArgumentOutOfRangeException before any lookup.
			switch (criteriaType) {
				case CriteriaType.Id:
					identityInfos = identitiesInfo.ById;
					notFoundMessage = "No identities found with id=" + criteriaValue;
					break;
				case CriteriaType.Name:
					identityInfos = identitiesInfo.ByName;
					notFoundMessage = "No identities found with name=" + criteriaValue;
					break;
				default:
					throw new System.ArgumentOutOfRangeException(nameof(criteriaType));
			}

			// A miss throws only when throwException is true. Otherwise result keeps the default
			// value TryGetValue assigns, and that default is returned.
			if(!identityInfos.TryGetValue(criteriaValue, out IdentityInfo result) && throwException) {
				throw new System.ArgumentException(notFoundMessage);
			}

			return result;
		}

		public AliasesInfo GetAliases() {
			return _cache.CacheDriver(
				AliasesInfo.GetKey(),
				(ArrayList key) => AliasesInfo.GetInstance(_database.InnDatabase));
		}

		public MembersInfo GetMembers() {
			return _cache.CacheDriver(
				MembersInfo.GetKey(),
				(ArrayList key) => MembersInfo.GetInstance(_database.InnDatabase)
			);
		}

		/// <summary>
		/// Not part of ICacheIdentity; its CacheDependency attribute still ties the IdentitiesInfo
		/// entry to the Metadata segment.
		/// </summary>
		IdentitiesInfo GetIdentities() {
			return _cache.CacheDriver(
				IdentitiesInfo.GetKey(),
				(ArrayList key) => IdentitiesInfo.GetInstance(_database.InnDatabase)
			);
		}
	}
}
