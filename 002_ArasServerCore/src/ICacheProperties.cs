/*
 * Property definitions are found within an item type by property id or by name, and one name
 * lookup also takes a language code.
 */
namespace Aras.Server.Core
{
    /// <summary>
    /// Cached property definitions of item types.
    /// </summary>
    internal interface ICacheProperties
    {
        PropertyInfo GetPropertyInfoById(string sourceId, string propId);
        PropertyInfo GetPropertyInfo(string sourceId, string propName);

        PropertyInfo GetPropertyInfo(string itemTypeId, string propertyName, string languageCode);
        PropertiesList GetPropertiesList(string sourceId);
    }
}
