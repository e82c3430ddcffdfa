/*
 * Serves relationship-type metadata from one cached RelationshipTypesInfo snapshot, which the
 * factory lambda builds from the database with the session's i18n context. Lookups read its
 * dictionaries by source ItemType, related ItemType, id, relationship ItemType id or name. The
 * attributes declare the Metadata-segment dependencies for both info types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [CacheDependency(CacheSegmentType.Metadata, typeof(RelationshipTypesInfo), nameof(RelationshipTypesInfo.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(RelationshipTypeInfo), nameof(RelationshipTypeInfo.GetItemTypeDependencies))]
    internal class CacheRelationshipType : ICacheRelationshipType
    {
        private readonly IBaseCache _baseCache;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly ISessionI18nProvider _sessionI18NProvider;

        public CacheRelationshipType(IBaseCache baseCache, IDatabase database, IErrorLookup errorLookup, ISessionI18nProvider sessionI18NProvider)
        {
            _baseCache = baseCache;
            _database = database;
            _errorLookup = errorLookup;
            _sessionI18NProvider = sessionI18NProvider;
        }

        /// <summary>
        /// Get list of RelationshipTypeInfo objects for relationships that exists for item type with sourceId.
        /// </summary>
        public List<RelationshipTypeInfo> GetRelTypesList(string sourceId, bool includeForAlls)
        {
            // A null or empty id returns null rather than an empty list, so callers must handle
            // both.
            if (string.IsNullOrEmpty(sourceId))
                return null;
            // Every method fetches the whole snapshot under the single key from
            // RelationshipTypesInfo.GetKey().
            RelationshipTypesInfo ts = _baseCache.CacheDriverNotNull<RelationshipTypesInfo>(RelationshipTypesInfo.GetKey(), list => RelationshipTypesInfoCreator.GetInstance(_database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext()));
            // An unknown source id yields a new empty list; a known one is copied by ToList, so
            // callers can change the result without touching the cached collection.
            List<RelationshipTypeInfo> result = ts.BySourceId.ContainsKey(sourceId) ? ts.BySourceId[sourceId]?.ToList() : new List<RelationshipTypeInfo>();
            // Appends the entries indexed under a null source id, e.g. 2 source-specific types
            // plus 3 null-source ones give 5.
            if (includeForAlls)
                return result.Concat(ts.ByNullValuedSourceId)?.ToList();
            else
                return result;
        }

        /// <summary>
        /// Returns info about a relationship type identified by criteria type and value.
        /// Throws <see cref="RelationshipTypeNotFoundException"/> if the relationship type was not found.
        /// </summary>
        public RelationshipTypeInfo GetRelTypeInfo(CriteriaForRelationshipType criteriaType, string criteriaValue)
        {
            // Wraps TryGetRelTypeInfo; on a miss the message names the column used, e.g. Name with
            // "Part BOM" reports "name" and "Part BOM".
            var info = TryGetRelTypeInfo(criteriaType, criteriaValue);
            if (info == null)
            {
                var relTypeCriteriaAsString = ConvertCriteria(criteriaType);
                throw RelationshipTypeNotFoundException.Create(_errorLookup, relTypeCriteriaAsString, criteriaValue);
            }
            return info;
        }

        /// <summary>
        /// Returns info about a relationship type identified by criteria type and value, or null if not found.
        /// </summary>
        public RelationshipTypeInfo TryGetRelTypeInfo(CriteriaForRelationshipType criteriaType, string criteriaValue)
        {
            RelationshipTypesInfo ts = _baseCache.CacheDriverNotNull<RelationshipTypesInfo>(RelationshipTypesInfo.GetKey(), list => RelationshipTypesInfoCreator.GetInstance(_database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext()));
            // ItemTypeId is looked up in ByRelationshipId. An unknown criteria value returns null
            // here, while GetRelTypeInfo then throws ArgumentOutOfRangeException from
            // ConvertCriteria.
            switch (criteriaType)
            {
                case CriteriaForRelationshipType.Id:
                    return ts.ById.ContainsKey(criteriaValue) ? ts.ById[criteriaValue] : null;
                case CriteriaForRelationshipType.ItemTypeId:
                    return ts.ByRelationshipId.ContainsKey(criteriaValue) ? ts.ByRelationshipId[criteriaValue] : null;
                case CriteriaForRelationshipType.Name:
                    return ts.ByName.ContainsKey(criteriaValue) ? ts.ByName[criteriaValue] : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Get list of RelationshipTypeInfo objects for relationships that exists for item type with relatedId.
        /// </summary>
        /// <param name="relatedId">item type id</param>
        public List<RelationshipTypeInfo> GetUsedasRelTypesList(string relatedId)
        {
            // Same convention as GetRelTypesList: null or empty input returns null.
            if (string.IsNullOrEmpty(relatedId))
            {
                return null;
            }
            RelationshipTypesInfo ts = _baseCache.CacheDriverNotNull<RelationshipTypesInfo>(
                RelationshipTypesInfo.GetKey(),
                list => RelationshipTypesInfoCreator.GetInstance(_database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext()));

            // An unknown related id gives a fresh empty list; a known one is copied by ToList.
            if (!ts.ByRelatedId.ContainsKey(relatedId))
                return new List<RelationshipTypeInfo>();

            return ts.ByRelatedId[relatedId]?.ToList();
        }

        /// <summary>
        /// Maps a criteria kind to the column name used only in the not-found error.
        /// </summary>
        private static string ConvertCriteria(CriteriaForRelationshipType criteriaType)
        {
            switch (criteriaType)
            {
                case CriteriaForRelationshipType.Id:
                    return "id";
                case CriteriaForRelationshipType.ItemTypeId:
                    return "relationship_id";
                case CriteriaForRelationshipType.Name:
                    return "name";
                default:
                    throw new ArgumentOutOfRangeException(nameof(criteriaType));
            }
        }
    }
}
