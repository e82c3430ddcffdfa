/*
 * Resolves ES_Settings (max analyzed chars and empty filter label) for a user and caches the
 * resulting EsSettings per user id under a lock. The lookup follows the user's Alias to an alias
 * Identity and then to that identity's Preference; when that yields an error, it falls back to the
 * World identity's Preference, which must exist. ClearEsSettings empties the cache so later calls
 * query again. AddDefaultTopFacets applies an embedded AML template to a given settings id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Aras.ES.Common;
using Aras.ES.Preference;
using Aras.IOM;

namespace Aras.ES.Helpers
{
  using Utils = Aras.ES.Common.Utils;
  public static class PreferenceHelper
  {
    /// <summary>
    /// Keyed by user id; every read and write goes through userEsSettingsLock.
    /// </summary>
    private static Dictionary<string, EsSettings> userEsSettings = new Dictionary<string, EsSettings>();

    private static readonly object userEsSettingsLock = new object();

    private static Item getWorldEsSettingsItem(Innovator innovator)
    {
      Utils.ThrowIfNull(innovator, "innovator");

      var esSettingsItem = innovator.newItem("ES_Settings", "get");
      esSettingsItem.setAttribute("select", "max_analyzed_chars,empty_filter_value_label");
      // Paging to one row returns at most a single ES_Settings relationship.
      esSettingsItem.setAttribute("page", "1");
      esSettingsItem.setAttribute("pagesize", "1");

      var identityItem = innovator.newItem("Identity", "get");
      identityItem.setAttribute("select", "id");
      identityItem.setProperty("name", "World");

      var preferenceItem = innovator.newItem("Preference", "get");
      preferenceItem.setAttribute("select", "id");
      // The World identity is passed as a nested criterion, so a single request resolves both
      // identity and preference.
      preferenceItem.setPropertyItem("identity_id", identityItem);
      preferenceItem.addRelationship(esSettingsItem);

      var worldPrefItem = preferenceItem.apply();
      // When the Preference or its ES_Settings relationship is missing, the XPath result is an
      // error and this method throws instead of returning it.
      esSettingsItem = worldPrefItem.getItemsByXPath(Item.XPathResult + "/Item[@type='Preference']/Relationships/Item[@type='ES_Settings']");

      if (esSettingsItem.isError())
      {
        throw new InvalidOperationException("Enterprise Search Settings are not specified for the World user!");
      }

      return esSettingsItem;
    }

    private static Item getEsSettingsItem(Innovator innovator, string userId)
    {
      Utils.ThrowIfNull(innovator, "innovator");
      Utils.ThrowIfNull(userId, "userId");

      var identityItem = innovator.newItem("Identity", "get");
      // Restricts the related identity to alias identities, the user's own identity.
      identityItem.setProperty("is_alias", "1");

      var aliasItem = innovator.newItem("Alias", "get");
      aliasItem.setAttribute("select", "related_id(id)");
      aliasItem.setAttribute("maxRecords", "1");
      aliasItem.setProperty("source_id", userId);
      aliasItem.setPropertyItem("related_id", identityItem);

      aliasItem = aliasItem.apply();
      if (aliasItem.isError())
      {
        // Returning an error item rather than throwing lets GetEsSettings fall back to the World
        // settings.
        return innovator.newError(aliasItem.getErrorString());
      }

      identityItem = aliasItem.getItemsByXPath(Item.XPathResult + "/Item[@type='Alias']/related_id/Item[@type='Identity']");

      var esSettingsItem = innovator.newItem("ES_Settings", "get");
      esSettingsItem.setAttribute("select", "max_analyzed_chars,empty_filter_value_label");
      esSettingsItem.setAttribute("page", "1");
      esSettingsItem.setAttribute("pagesize", "1");

      var preferenceItem = innovator.newItem("Preference", "get");
      preferenceItem.setProperty("identity_id", identityItem.getID());
      preferenceItem.addRelationship(esSettingsItem);
      preferenceItem.setAttribute("select", "id");

      var prefItem = preferenceItem.apply();
      // This is an error item when the user's preference has no ES_Settings, which triggers the
      // World fallback.
      esSettingsItem = prefItem.getItemsByXPath(Item.XPathResult + "/Item[@type='Preference']/Relationships/Item[@type='ES_Settings']");

      return esSettingsItem;
    }

    internal static EsSettings GetEsSettings(Innovator innovator, string userId, bool sync = false)
    {
      Utils.ThrowIfNull(innovator, "innovator");
      Utils.ThrowIfNull(userId, "userId");

      EsSettings esSettings = null;

      bool cached;
      // The lock covers only the dictionary, so server queries run unlocked; two threads can both
      // fetch, and the last write wins.
      lock (userEsSettingsLock)
      {
        cached = userEsSettings.TryGetValue(userId, out esSettings);
      }

      if (!cached || sync)
      {
        var esSettingsItem = getEsSettingsItem(innovator, userId);

        if (esSettingsItem.isError())
        {
          // If the World settings are missing too, this throws and nothing is cached.
          esSettingsItem = getWorldEsSettingsItem(innovator);
        }

        esSettings = new EsSettings(esSettingsItem);
        lock (userEsSettingsLock)
        {
          userEsSettings[userId] = esSettings;
        }
      }
      return esSettings;
    }

    public static void ClearEsSettings()
    {
      lock (userEsSettingsLock)
      {
        userEsSettings.Clear();
      }
    }

    public static Item AddDefaultTopFacets(Innovator innovator, string esSettingsId)
    {
      Utils.ThrowIfNull(innovator, "innovator");
      Utils.ThrowIfNull(esSettingsId, "esSettingsId");

      // The template carries a {0} placeholder that string.Format replaces with the settings id.
      var amlTemplate = Utils.GetResource(Assembly.GetExecutingAssembly(), "AML.DefaultTopFacets.xml");
      var aml = string.Format(CultureInfo.InvariantCulture, amlTemplate, esSettingsId);

      return innovator.applyAML(aml);
    }
  }
}
