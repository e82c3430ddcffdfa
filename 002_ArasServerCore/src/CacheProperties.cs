/*
 * Resolves the property definitions of an item type by id or by name from a per-type
 * PropertiesList held in the cache. GetPropertiesList is the single path to that data, and the
 * other lookups scan its result linearly. Its factory builds the list with PropertiesListCreator
 * from the session's i18n context and several database feature flags. The lookups differ on a
 * miss: the three-argument name overload returns null, while the by-id and two-argument versions
 * throw an ItemNotFoundException built from the error lookup.
 */
namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(PropertiesList), "GetItemTypeDependencies")]
internal class CacheProperties : ICacheProperties
{
  private readonly ICache _cache;
  private readonly IDatabase _database;
  private readonly Aras.Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;
  private readonly Aras.Server.Core.Abstractions.Internal.II18NHelper _i18NHelper;
  private readonly ISessionI18nProvider _sessionI18NProvider;

  public CacheProperties(ICache cache, IDatabase database, Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup, Aras.Server.Core.Abstractions.Internal.II18NHelper i18NHelper, ISessionI18nProvider sessionI18NProvider)
  {
    this._cache = cache;
    this._database = database;
    this._errorLookup = errorLookup;
    this._i18NHelper = i18NHelper;
    this._sessionI18NProvider = sessionI18NProvider;
  }

  public PropertyInfo GetPropertyInfoById(string sourceId, string propId)
  {
    foreach (var info in this.GetPropertiesList(sourceId))
    {
      if (string.Equals(propId, info.Id, StringComparison.OrdinalIgnoreCase))
      {
        return info;
      }
    }

    throw ItemNotFoundException.Create(this._errorLookup, new FailedItemDetails("Property", CriteriaType.Id, propId));
  }

  public PropertyInfo GetPropertyInfo(string sourceId, string propName)
  {
    // A null language code turns off the language filter, so the first property with a matching
    // name in any language is returned.
    var result = this.GetPropertyInfo(sourceId, propName, null);

    if (result == null)
    {
      throw ItemNotFoundException.Create(this._errorLookup, new FailedItemDetails("Property", CriteriaType.Name, propName));
    }

    return result;
  }

  public PropertyInfo GetPropertyInfo(string itemTypeId, string propertyName, string languageCode)
  {
    foreach (var propertyInfo in this.GetPropertiesList(itemTypeId))
    {
      // Names compare case-insensitively, but language codes compare ordinally, so "en" does not
      // match "EN".
      if (string.Equals(propertyInfo.Name, propertyName, StringComparison.OrdinalIgnoreCase)
          && (languageCode == null || string.Equals(propertyInfo.LangCode, languageCode, StringComparison.Ordinal)))
      {
        return propertyInfo;
      }
    }

    return null;
  }

  public PropertiesList GetPropertiesList(string sourceId)
  {
    var dKey = PropertiesList.GetKey(sourceId);
    // The session i18n context is read inside the factory, so it comes from whichever session
    // first causes the list to be built.
    GetCacheableValueForCache<PropertiesList> getCache = list =>
      PropertiesListCreator.GetInstance(sourceId, this._database.InnDatabase, this._i18NHelper, this._sessionI18NProvider.GetSessionI18nContext(), this._database.IsFederatedPropertyExists, this._database.IsDiscoverablePropertyExists, this._database.ItemBehaviorXPropertyExists, this._database.IsSortDirectionPropertyExists);
    return this._cache.CacheDriver(dKey, getCache);
  }
}
