/*
 * Declares the server's cache lookups by topic: client methods, modification dates, effectivity
 * scopes, error messages, file types, forms, vaults and workflows. A dependency map links item
 * types to cache segments. Invalidation brokers come from a factory that is handed the cache
 * manager.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
	internal interface ICacheClientMethods
	{
		ClientMethodInfo GetClientMethod(string id);

		ClientMethodsList GetClientMethods();
	}

	internal interface ICacheDates
	{
		DateTime GetLastModifiedSearchModeDate();

		List<MetaDataDate> GetItemsMetadata(string type);

		DateTime GetLastModifiedClientMethodsDate();

		DateTime GetLastModifiedXClassificationTreeDate();
	}

	internal interface ICacheDependencies
	{
		/// <summary>
		/// The nullable result allows for a type that belongs to no segment.
		/// </summary>
		CacheSegmentType? GetSegmentType(Type type);

		List<CacheSegmentType> GetCacheSegmentTypeList();

		/// <summary>
		/// Both methods take affected item type names; HasDependence answers yes or no, and
		/// GetICacheableList returns the matching dependencies.
		/// </summary>
		bool HasDependence(List<string> affectedItemTypeNames);

		List<ICacheableDependency> GetICacheableList(List<string> affectedItemTypeNames);
	}

	internal interface ICacheEffectivityServices
	{
		string GetEffsScopeBuilderMethodIdByScopeId(string effsScopeId);
	}

	internal interface ICacheErrorLookup
	{
		string GetLookupMessage(string name);
	}

	internal interface ICacheFileType
	{
		FileTypesInfo GetFileTypes();
	}

	internal interface ICacheForm
	{
		string GetFormIdByName(string name);
	}

	internal interface ICacheInvalidationBroker
	{
		/// <summary>
		/// The first overload targets listed ids of one type; the parameterless overload takes no
		/// type or ids.
		/// </summary>
		void Invalidate(string typeName, List<string> idlist);

		void Invalidate();
	}

	internal interface ICacheInvalidationBrokerFactory
	{
		/// <summary>
		/// GetOrCreate, so repeated calls for one segment type can share a broker.
		/// </summary>
		ICacheInvalidationBroker GetOrCreate(CacheSegmentType cacheSegmentType, Aras.Server.Core.Abstractions.Internal.ICacheManager cacheManager);
	}

	internal interface ICacheVaultServer
	{
		VaultInfo GetVaultInfo(string id);
	}

	/// <summary>
	/// Extends the public workflow cache with internal lookups, by criteria and by workflow map id.
	/// </summary>
	internal interface ICacheWorkflow : ICacheWorkflowPublic
	{
		WorkflowMapInfo GetWorkflowMapInfo(CriteriaType criteriaType, string criteriaValue);

		ActivityTemplateList GetActivityTemplateList(string workflowMapId);
	}

	internal interface ICacheableDependency
	{
		CacheItemTypeRegion ItemTypeRegion { get; }

		CacheSegmentType CacheSegmentType { get; }

		Type Cacheable { get; }
	}
}
