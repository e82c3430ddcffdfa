/*
 * Serves the older public cache API on top of the server's specialised cache services. The generic
 * driver calls go straight to the cache. The lookup methods fetch cached info objects for
 * properties, item types, languages, life cycles, variables, lists, methods, server events and
 * relationship types, and convert them to XML. Each XML result is built in a newly created
 * document rather than a shared one. Lookups chosen by an access-type string accept only fixed
 * exact values: item type and relationship type lookups throw on anything else, while list lookups
 * fall back to lookup by name.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IServerEnvironment = Aras.Server.Core.Abstractions.Internal.IServerEnvironment;

namespace Aras.Server.Core
{
	internal class CachePublicApi : ICachePublicAPI
	{
		private readonly IDatabase _db;
		private readonly II18NHelper _i18NHelper;
		private readonly ICache _cache;
		private readonly ICacheI18NHelper _cacheI18NHelper;
		private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
		private readonly ICacheLifecycle _cacheLifecycle;
		private readonly ICacheList _cacheList;
		private readonly ICacheMethod _cacheMethod;
		private readonly ICacheProperties _cacheProperties;
		private readonly ICacheRelationshipType _cacheRelationshipType;
		private readonly ICacheServerEvents _cacheServerEvents;
		private readonly ICacheWorkflowPublic _cacheWorkflow;
		private readonly ICacheItemType _cacheItemType;
		private readonly IFrameworkLicense _frameworkLicense;
		private readonly IServerEnvironment _serverEnvironment;
		private readonly ISessionI18nProvider _sessionI18NProvider;

		public CachePublicApi(IDatabase database, II18NHelper i18NHelper, ICache cache, ICacheI18NHelper cacheI18NHelper, ICacheInnovatorVariables cacheInnovatorVariables, ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheMethod cacheMethod, ICacheRelationshipType cacheRelationshipType, ICacheServerEvents cacheServerEvents, ICacheWorkflowPublic cacheWorkflow, IFrameworkLicense frameworkLicense, IServerEnvironment serverEnvironment, ISessionI18nProvider sessionI18NProvider)
        {
            _db = database;
            _cache = cache;
            _cacheI18NHelper = cacheI18NHelper;
            _cacheInnovatorVariables = cacheInnovatorVariables;
            _cacheItemType = cacheItemType;
            _cacheLifecycle = cacheLifecycle;
            _cacheList = cacheList;
            _cacheMethod = cacheMethod;
            _cacheProperties = cacheProperties;
            _cacheRelationshipType = cacheRelationshipType;
            _cacheServerEvents = cacheServerEvents;
            _cacheWorkflow = cacheWorkflow;
            _i18NHelper = i18NHelper;
            _frameworkLicense = frameworkLicense;
            _serverEnvironment = serverEnvironment;
            _sessionI18NProvider = sessionI18NProvider;
        }

        #region Cache interfaces

        /// <summary>
        /// All three driver overloads delegate unchanged to the cache service; this class adds no
        /// locking or key handling of its own.
        /// </summary>
        public T CacheDriver<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : IOME.ICacheable
        {
            return _cache.CacheDriver<T>(key, fcn);
        }

        public T CacheDriverNotNull<T>(ArrayList key, GetCacheableValueForCache<T> fcn) where T : IOME.ICacheable
		{
			return _cache.CacheDriverNotNull<T>(key, fcn);
		}

        public IDictionary<ArrayList, T> CacheDriver<T>(IEnumerable<ArrayList> keys, GetCacheableValuesForCache<T> fcn) where T : IOME.ICacheable
        {
            return _cache.CacheDriver(keys, fcn);
        }
  
        #endregion

		#region ApplyItem wraps

		public void AddCacheMessage(XmlDocument responseDom)
		{
			_cache.AddCacheMessage(responseDom);
		}

		public string GetDefaultWorkflowFromCache(string id)
		{
			return _cacheWorkflow.GetDefaultWorkflow(id);
		}
        #endregion ApplyItem wraps

        #region ApplySQL wraps
        /// <summary>
        /// Both the overload that takes a comment and the one without it go straight to the cache
        /// service, so any handling of the comment happens there.
        /// </summary>
        public void ClearCachedItemById(string itemTypeName, string id, string comment)
        {
            _cache.ClearCachedItemById(itemTypeName, id, comment);
        }

		public void ClearCachedItemById(string itemTypeName, string id)
		{
			_cache.ClearCachedItemById(itemTypeName, id);
		}

		public void ClearAllServerCaches()
        {
            _cache.ClearAllServerCaches();

        }
        #endregion

        #region Aras.Server.Core.CachedMethods wraps
		public XmlDocument GetCacheInfo(string varName)
		{
			// Only the exact, case-sensitive name "ApplicationXML" yields data; "applicationxml"
			// or any other name returns null without touching the license or the config.
			if (string.Equals(varName, "ApplicationXML", StringComparison.Ordinal))
			{
				// The framework license is validated before the configuration is handed out, so if
				// that check throws, no config is returned.
				_frameworkLicense.Validate();
				return _serverEnvironment.ServerConfig.GetXmlConfig();
			}

			return null;
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetPropertyByIdFromCache(string sourceId, string propId)
		{
			// A property that is not found yields null here instead of an element, through the
			// null-conditional call.
			var prop = _cacheProperties.GetPropertyInfoById(sourceId, propId);
			return prop?.ToXml(BaseXml.CreateNewXMLDocument());
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetPropertyFromCache(string sourceId, string propName)
		{
			return _cacheProperties.GetPropertyInfo(sourceId, propName).ToXml(BaseXml.CreateNewXMLDocument());
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public ArrayList GetPropertiesFromCache(string sourceId)
		{
			// The properties list is obtained through the cache driver under the key for this
			// source id. The factory lambda builds the list from the database, the session's i18n
			// context and the database's flags for federated, discoverable, item-behavior and
			// sort-direction properties.
			var propertiesList = _cache.CacheDriver(
				PropertiesList.GetKey(sourceId),
				list => PropertiesListCreator.GetInstance(
					sourceId,
					_db.InnDatabase,
					_i18NHelper,
					_sessionI18NProvider.GetSessionI18nContext(),
					_db.IsFederatedPropertyExists,
					_db.IsDiscoverablePropertyExists,
					_db.ItemBehaviorXPropertyExists,
					_db.IsSortDirectionPropertyExists));

			// Every element is created in one shared document, so all entries in the result belong
			// to the same owner document and keep the order of the cached list.
			var result = new ArrayList(propertiesList.Count);
			var document = BaseXml.CreateNewXMLDocument();
			for (var i = 0; i < propertiesList.Count; i++)
			{
				result.Add(propertiesList[i].ToXml(document));
			}

			return result;
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetItemTypeFromCache(ref string typeId, ref string accessType)
		{
			CriteriaType type;

			// The ordinal comparison makes the match exact: only "name" and "id" are accepted, and
			// for example "Name" throws ArgumentOutOfRangeException.
			if (string.Equals(accessType, "name", StringComparison.Ordinal))
			{
				type = CriteriaType.Name;
			}
			else if (string.Equals(accessType, "id", StringComparison.Ordinal))
			{
				type = CriteriaType.Id;
			}
			else
			{
				throw new ArgumentOutOfRangeException(nameof(accessType));
			}

			var document = BaseXml.CreateNewXMLDocument();
			// The cached item type is looked up by the chosen criteria, and its instance content
			// is rendered into the new document, with the property cache passed along for that
			// rendering.
			return _cacheItemType
				.GetItemType(type, typeId)
				.GetInstanceContentAsXmlElement(_cacheProperties, document);
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public ArrayList GetLanguagesFromCache()
		{
			var languagesList = _cacheI18NHelper.GetLanguagesList();
			var result = new ArrayList(languagesList.List.Length);

			var document = BaseXml.CreateNewXMLDocument();
			for (var i = 0; i < languagesList.List.Length; i++)
			{
				// Each language becomes an Item element that carries id, name, code, suffix,
				// collation and is_default as attributes; is_default is written as "1" or "0", so
				// the default language gets is_default="1".
				var langElement = document.CreateElement("Item");
				langElement.SetAttribute("id", languagesList.List[i].Id);
				langElement.SetAttribute("name", languagesList.List[i].Name);
				langElement.SetAttribute("code", languagesList.List[i].Code);
				langElement.SetAttribute("suffix", languagesList.List[i].Suffix);
				langElement.SetAttribute("collation", languagesList.List[i].Collation);
				langElement.SetAttribute("is_default", languagesList.List[i].IsDefault ? "1" : "0");
				result.Add(langElement);
			}

			return result;
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetLCSFromCache(string id)
		{
			var lcsInfo = _cacheLifecycle.GetLCSInfo(id);
			// Unlike the other lookups, the life cycle info is rendered onto an existing Item root
			// element, which CreateMyItem supplies from a new document.
			return lcsInfo.ToXml(CreateMyItem());
		}

        /// <summary>
        /// Builds a new document whose only content is an empty Item element and returns that
        /// element, which is already the document root.
        /// </summary>
        private static XmlElement CreateMyItem()
        {
            var doc = BaseXml.CreateNewXMLDocument();
            doc.LoadXml("<Item />");
            return doc.DocumentElement;
        }


		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetVarFromCache(string name)
		{
			// The second lookup argument is null; when the lookup yields nothing, null is returned
			// and no document is created.
			var varInfo = _cacheInnovatorVariables.GetVarInfo(name, null);
			if (varInfo == null)
			{
				return null;
			}

			var document = BaseXml.CreateNewXMLDocument();
			return varInfo.ToXml(document);
		}


		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetListFromCache(string id, string accessType)
		{
			var document = BaseXml.CreateNewXMLDocument();
			// Only the exact string "id" selects lookup by id; any other access type, including
			// null or "Id", is treated as a name.
			return _cacheList.GetList(id, accessType == "id" ? CriteriaType.Id : CriteriaType.Name).ToXml(document);
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public ArrayList GetEventFromCache_New(ref string id, ref string name)
		{
			return _cacheServerEvents.GetServerEvents(id).ToArrayList();
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetMethodFromCache(ref string methodId)
		{
			var document = BaseXml.CreateNewXMLDocument();
			// A method id with no cached info returns null through the null-conditional call.
			return _cacheMethod.GetMethodInfo(methodId)?.ToXml(document);
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public IList GetRelListFromCache(ref string sourceId, bool includeForAlls)
		{
			// A null list from the cache is passed back as null rather than as an empty list.
			var list = _cacheRelationshipType.GetRelTypesList(sourceId, includeForAlls);
			if (list == null)
			{
				return null;
			}

			// Each relationship type is rendered into its own new document, unlike in
			// GetPropertiesFromCache, and ToList materialises the projection so every element
			// exists before the method returns.
			var res = list.Select(x => x.ToXml(BaseXml.CreateNewXMLDocument()));

			return res?.ToList();
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public IList GetUsedasRelFromCache(ref string relatedId)
		{
			// Has the same shape as GetRelListFromCache but is keyed by relatedId: a null list
			// passes through, and otherwise each entry gets its own document.
			var list = _cacheRelationshipType.GetUsedasRelTypesList(relatedId);
			if (list == null)
			{
				return null;
			}

			var res = list.Select(x => x.ToXml(BaseXml.CreateNewXMLDocument()));

			return res?.ToList();
		}

		[Obsolete("Obsolete starting from 9.3. Do not use in server core.")]
		public XmlElement GetRelTypeFromCache(ref string relationshipId, ref string accessType)
		{
			var criteriaType = CriteriaForRelationshipType.Id;

			if (accessType == "id")
			{
				criteriaType = CriteriaForRelationshipType.Id;
			}
			else if (accessType == "relationship_id")
			{
				// The value "relationship_id" maps to the ItemTypeId criterion, not to the
				// relationship type's own Id.
				criteriaType = CriteriaForRelationshipType.ItemTypeId;
			}
			else if (accessType == "name")
			{
				criteriaType = CriteriaForRelationshipType.Name;
			}
			else
			{
				throw new ArgumentOutOfRangeException(nameof(accessType));
			}

			var res = _cacheRelationshipType.GetRelTypeInfo(criteriaType, relationshipId);
			if (res != null)
			{
				var document = BaseXml.CreateNewXMLDocument();
				return res.ToXml(document);
			}

			return null;
		}

		#endregion
	}
}
