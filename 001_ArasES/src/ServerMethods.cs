/*
 * Static server-side entry points that validate indexed type definitions, run searches against the
 * search cluster and send reindex and reset commands. Search, GetFacetProperties and template
 * validation share one static Configuration, which is rebuilt when it is missing or was built for
 * another session language, and a cache of user groups keyed by user id; both are guarded by one
 * lock object. Search checks the license and installation, resolves the user's groups and hands
 * the request to SearchHelper through its static properties. It then adds display fields from the
 * indexed type to each result item and passes the facets to processFacets, which merges facets
 * whose property has several labels through combineFacets. The validation and reset methods return
 * the incoming item on success, or an Innovator error item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Aras.ES.Common;
using Aras.ES.Common.VO;
using Aras.ES.Configurations;
using Aras.ES.Helpers;
using Aras.ES.Preference;
using Aras.IOM;
using Aras.ES.Common.SAL;
using Aras.ES.Common.BAL;
using Newtonsoft.Json.Linq;

namespace Aras.ES
{
    using Utils = Aras.ES.Common.Utils;
    /// <summary>
    /// This class represents all server methods that are available for usage via Innovator.
    /// </summary>
    public static class ServerMethods
    {
      #region Fields

      /// <summary>
      /// Format pattern that ValidateUpdatingIndexedType fills with the comma-joined duplicate
      /// names; unlike the other validation errors it is a fixed string and not a message looked up
      /// by key.
      /// </summary>
      private const string ImpossibleAddDuplicatePropertiesErrorPattern = "The following duplicate properties can't be added: {0}.";
      /// <summary>
      /// XPath run against the incoming request; {0} is the id of a stored ES_IndexedProperty and
      /// {1} its stored name. A match means the request resends that same relationship, not deleted
      /// and with the same name, so the stored row is not counted as a clash.
      /// </summary>
      private const string IncomingIndexedPropertyXPathPattern = "Relationships/Item[@type='ES_IndexedProperty' and (@id='{0}') and not(@action='delete') and property_name='{1}']";
      /// <summary>
      /// Selects every incoming ES_IndexedProperty relationship that is not marked for deletion:
      /// added, updated or resent unchanged.
      /// </summary>
      private const string IndexedPropertiesToUpdateXPath = "Relationships/Item[@type='ES_IndexedProperty' and not(@action='delete')]";
      /// <summary>
      /// Selects only the incoming ES_IndexedProperty relationships marked for deletion; their
      /// names are read from the stored rows.
      /// </summary>
      private const string IndexedPropertiesToDeleteXPath = "Relationships/Item[@type='ES_IndexedProperty' and (@action='delete')]";
      /// <summary>
      /// {0} is Item.XPathResultItem; the path walks from each returned xClassificationTree through
      /// its xClass rows and their xClass_xPropertyDefinition links to the related
      /// xPropertyDefinition items.
      /// </summary>
      private const string ImplicitXPropertyDefinitionXPathPattern = "{0}/Relationships/Item[@type='xClass']/Relationships/Item[@type='xClass_xPropertyDefinition']/related_id/Item[@type='xPropertyDefinition']";
      /// <summary>
      /// {0} is Item.XPathResultItem; the path reaches the xPropertyDefinition items related
      /// through the ItemType_xPropertyDefinition links returned by the query.
      /// </summary>
      private const string ExplicitXPropertyDefinitionXPathPattern = "{0}/related_id/Item[@type='xPropertyDefinition']";

      /// <summary>
      /// Names of properties that must stay indexed; ValidateUpdatingIndexedType refuses to delete
      /// any indexed property whose stored name is in this list.
      /// </summary>
      private static readonly List<string> RequiredProperties = new List<string> { "config_id", "is_current", "is_released", "keyed_name", "modified_on", "modified_by_id", "major_rev", "generation", "state", "created_by_id", "created_on", "id" };

      /// <summary>
      /// Shared search configuration, null until the first InitSearchConfigurations call and again
      /// after ClearSearchConfigurations. Callers rebuild it when it is null or when its
      /// LanguageCode differs from the session language, so it always reflects the language of the
      /// most recent rebuild.
      /// </summary>
      private static Configuration configuration = null;
      /// <summary>
      /// Group lists cached per user id. Search fills it on a miss, InitSearchConfigurations
      /// empties it, and every read and write happens under initSearchConfigurationsLockObject.
      /// </summary>
      private static readonly Dictionary<string, List<string>> usersGroups = new Dictionary<string, List<string>>();

      /// <summary>
      /// Lock that serializes configuration rebuilds with reads and writes of usersGroups.
      /// </summary>
      private static readonly object initSearchConfigurationsLockObject = new object();
      #endregion

      #region Methods

      /// <summary>
      /// The method uses for initial Configuration initialization in Server.
      /// </summary>
      public static Item InitSearchConfigurations(Item methodContext)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        // The group cache is cleared in the same lock as the rebuild, so groups cached under the
        // old configuration never outlive it.
        lock (initSearchConfigurationsLockObject)
        {
          usersGroups.Clear();

          // Only the Innovator connection of the context is used, which is why callers may pass a
          // new empty item here.
          configuration = new Configuration(methodContext.getInnovator());

          // Returns the same item so the method can also run as a pass-through server method.
          return methodContext;
        }
      }

      public static void ClearSearchConfigurations()
      {
        // The user group cache is left as it is; the next caller that finds the configuration null
        // rebuilds it, and that rebuild clears the cache.
        configuration = null;
      }

      /// <summary>
      /// Validates an ES_IndexedType save together with its ES_IndexedProperty relationships in
      /// three steps: no required property may be deleted, incoming names are lower-cased and must
      /// be unique within the request and against the stored rows, and every name must exist as a
      /// Property or xProperty of the referenced item type. On success it returns methodContext
      /// with the lower-cased names written back; otherwise it returns an error item.
      /// </summary>
      public static Item ValidateUpdatingIndexedType(Item methodContext)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        Innovator innovator = methodContext.getInnovator();

        // getting all deleting indexed_properties
        var deletingIPropIdsToDelete = new List<string>();
        var deletingIPropNamesToDelete = new List<string>();

        Item itmDeletedIndexedProperties = methodContext.getItemsByXPath(IndexedPropertiesToDeleteXPath);
        int deletedIndexedPropsCount = itmDeletedIndexedProperties.getItemCount();
        // The required-property check runs only when the request deletes at least one indexed
        // property.
        if (deletedIndexedPropsCount > 0)
        {
          for (int i = 0; i < deletedIndexedPropsCount; i++)
          {
            Item itmIPropToUpdate = itmDeletedIndexedProperties.getItemByIndex(i);

            deletingIPropIdsToDelete.Add(itmIPropToUpdate.getID());
          }

          // Stored rows of this indexed type whose id is one of the deleted ids are read back,
          // because the names must be checked and the check uses the stored names.
          Item itmEsIndexedProperties = innovator.newItem("ES_IndexedProperty", "get");
          itmEsIndexedProperties.setAttribute("select", "property_name");
          itmEsIndexedProperties.setProperty("source_id", methodContext.getID());

          // Each deleted id is added as one branch of the OR group, so the query matches a row
          // whose id equals any of them.
          Item itmOr = itmEsIndexedProperties.newOR();
          foreach (string item in deletingIPropIdsToDelete)
          {
            itmOr.newOR().setProperty("id", item);
          }

          itmEsIndexedProperties = itmEsIndexedProperties.apply();
          // When the lookup returns an error item, the required-property check is skipped and
          // validation goes on.
          if (!itmEsIndexedProperties.isError())
          {
            for (int i = 0, cnt = itmEsIndexedProperties.getItemCount(); i < cnt; i++)
            {
              Item itmIndexedProperty = itmEsIndexedProperties.getItemByIndex(i);
              deletingIPropNamesToDelete.Add(itmIndexedProperty.getProperty("property_name", string.Empty));
            }

            // Example: deleting rows stored as "state" and "title" gives the intersection
            // {"state"}, and the error message lists "state".
            IEnumerable<string> incorrectDeletingProps = deletingIPropNamesToDelete.Intersect(RequiredProperties);
            if (incorrectDeletingProps.Any())
            {
              return innovator.newError(string.Format(CultureInfo.CurrentCulture, ArasHelper.GetMessage(innovator, "ES_ImpossibleRemoveProperties"), string.Join(", ", incorrectDeletingProps)));
            }
          }
        }

        var incomingPropertyNames = new List<string>();
        Item itmIndexedProperties = methodContext.getItemsByXPath(IndexedPropertiesToUpdateXPath);
        for (int i = 0, cnt = itmIndexedProperties.getItemCount(); i < cnt; i++)
        {
          Item itmIndexedProperty = itmIndexedProperties.getItemByIndex(i);

          // Names are lower-cased with the current culture and written back into the request, so
          // they are saved in lower case and all later comparisons in this method use the
          // lower-case form.
          string propertyName = itmIndexedProperty.getProperty("property_name", string.Empty).ToLower(CultureInfo.CurrentCulture);
          itmIndexedProperty.setProperty("property_name", propertyName);

          incomingPropertyNames.Add(propertyName);
        }

        // With no non-deleted incoming relationships there is nothing left to check, and the
        // request passes unchanged.
        if (incomingPropertyNames.Count == 0)
        {
          return methodContext;
        }

        // Duplicates within the request itself, e.g. ["name", "name", "state"] gives ["name"].
        var duplicateProperties = incomingPropertyNames.GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.Key).ToList();

        // Stored rows of this indexed type whose property_name equals any incoming name; these are
        // the candidates for a clash with an existing row.
        Item innIndexedProperties = innovator.newItem("ES_IndexedProperty", "get");
        innIndexedProperties.setAttribute("select", "property_name");
        innIndexedProperties.setProperty("source_id", methodContext.getID());

        Item orProperties = innIndexedProperties.newOR();
        foreach (var incomingProperty in incomingPropertyNames)
        {
          orProperties.newOR().setProperty("property_name", incomingProperty);
        }

        innIndexedProperties = innIndexedProperties.apply();
        // If this query returns an error item, only the in-request duplicates found above are
        // reported.
        if (!innIndexedProperties.isError())
        {
          // getting all already existing indexed_properties
          var duplicatedPropertyNames = new List<string>();

          // Here i holds the item count and cnt is the running index.
          for (int i = innIndexedProperties.getItemCount(), cnt = 0; cnt < i; cnt++)
          {
            Item itmIndexedProperty = innIndexedProperties.getItemByIndex(cnt);

            string itmPropertyName = itmIndexedProperty.getProperty("property_name", string.Empty);

            // filtering all unmodified (they are includes to incomingPropertyNames List) indexed property
            var itmXPath = string.Format(CultureInfo.CurrentCulture, IncomingIndexedPropertyXPathPattern, itmIndexedProperty.getID(), itmPropertyName);
            // A stored row is a clash only when the request does not resend that same id with the
            // same name. Example: stored row A is named "title" and the request adds a new "title"
            // without including A, so "title" is reported.
            if (methodContext.getItemsByXPath(itmXPath).getItemCount() == 0)
            {
              //this not modified properties are already duplicated non-modified indexed_propety name that is available in sa current indexed type
              duplicatedPropertyNames.Add(itmPropertyName);
            }
          }

          // Incoming names that collide with untouched stored rows are appended to the in-request
          // duplicates, and both kinds go into one message.
          duplicateProperties.AddRange(incomingPropertyNames.Intersect(duplicatedPropertyNames).ToList());
        } 

        if (duplicateProperties.Any())
        {
          return innovator.newError(string.Format(CultureInfo.CurrentCulture, ImpossibleAddDuplicatePropertiesErrorPattern, string.Join(", ", duplicateProperties)));
        }

        // A name may be an ordinary Property of the item type, an xProperty reached through a
        // classification tree bound to the item type, or an xProperty bound directly to the item
        // type.
        Item itmTypeProperties = GetItemTypeProperties(methodContext, incomingPropertyNames);
        Item itmTypeImplicitXProps = GetItemTypeImplicitXProperties(methodContext, incomingPropertyNames);
        Item itmTypeExplicitXProps = GetItemTypeExplicitXProperties(methodContext, incomingPropertyNames);

        // When all three lookups return error items, every incoming name is reported as not found.
        if (itmTypeProperties.isError() && itmTypeImplicitXProps.isError() && itmTypeExplicitXProps.isError())
        {
          return innovator.newError(string.Format(CultureInfo.CurrentCulture, ArasHelper.GetMessage(innovator, "ES_PropertiesCanNotBeFound"), string.Join(", ", incomingPropertyNames)));
        }

        // When the Property lookup alone returns as many items as there are incoming names, all
        // names are taken as found and the xProperty results are not examined.
        if (itmTypeProperties.getItemCount() != incomingPropertyNames.Count)
        {
          var existingPropertyNames = new List<string>();

          existingPropertyNames.AddRange(collectPropertiesNames(itmTypeProperties));
          existingPropertyNames.AddRange(collectPropertiesNames(itmTypeImplicitXProps));
          existingPropertyNames.AddRange(collectPropertiesNames(itmTypeExplicitXProps));

          // Names found in none of the three sources. Example: incoming ["title", "xp-color",
          // "foo"] with found ["title", "xp-color"] reports "foo".
          IEnumerable<string> notExistingProperties = incomingPropertyNames.Except(existingPropertyNames.Distinct());
          if (notExistingProperties.Any())
          {
            return innovator.newError(string.Format(CultureInfo.CurrentCulture, ArasHelper.GetMessage(innovator, "ES_PropertiesCanNotBeFound"), string.Join(", ", notExistingProperties)));
          }
        }

        return methodContext;
      }

      /// <summary>
      /// Checks that every ${name} placeholder in the stored title, additional info and subtitle
      /// templates, in each configured language and in English, names an enabled ES_IndexedProperty
      /// of this indexed type. The item is read back by id, so the check covers the saved values.
      /// It returns the incoming item, or an error that lists each unknown name once.
      /// </summary>
      public static Item ValidateUpdatingIndexedTypeTemplates(Item indexedTypeItem)
      {
        Utils.ThrowIfNull(indexedTypeItem, "indexedTypeItem");

        Innovator inn = indexedTypeItem.getInnovator();

        Item itmIndexedType = inn.newItem("ES_IndexedType", "get");
        itmIndexedType.setID(indexedTypeItem.getID());
        // language="*" asks for every translation of the multilingual template properties, so
        // getProperty can later read each language by its code.
        itmIndexedType.setAttribute("language", "*");
        itmIndexedType.setAttribute("select", "title_template,additional_info_template,subtitle_template");

        // Enabled indexed properties come back as relationships in the same response, where the
        // placeholder check looks them up by XPath.
        Item itmIndexedProperties = inn.newItem("ES_IndexedProperty", "get");
        itmIndexedProperties.setAttribute("select", "property_name");
        itmIndexedProperties.setProperty("is_enabled", "1");

        itmIndexedType.addRelationship(itmIndexedProperties);

        itmIndexedType = itmIndexedType.apply();
        if (itmIndexedType.isError())
        {
          return inn.newError(itmIndexedType.getErrorString());
        }

        // The configuration must be current because its LanguageCodes decide which template
        // translations are checked.
        var languageCodeParts = inn.getI18NSessionContext().GetLanguageCode();
        if (configuration == null || !string.Equals(configuration.LanguageCode, languageCodeParts))
        {
          Item itmEmpty = inn.newItem();
          InitSearchConfigurations(itmEmpty);
        }

        // Matches "${" followed by one or more characters other than "}" and then "}". Example:
        // "${item_number} - ${name}" yields two matches.
        var propsRegEx = new Regex(@"(\${[^}]+})", RegexOptions.IgnoreCase);

        var templates = new List<string>();
        var languages = new List<string>(configuration.LanguageCodes);
        // English is always added; if it is also configured, its templates are checked twice, and
        // the repeated names are removed later by Distinct.
        languages.Add("en");
        foreach (var lang in languages)
        {
          templates.Add(itmIndexedType.getProperty("title_template", string.Empty, lang));
          templates.Add(itmIndexedType.getProperty("additional_info_template", string.Empty, lang));
          templates.Add(itmIndexedType.getProperty("subtitle_template", string.Empty, lang));
        }

        var incorrectProps = new List<string>();
        foreach (var template in templates)
        {
          Match m = propsRegEx.Match(template);
          while (m.Success)
          {
            // Strips the "${" prefix and the "}" suffix: "${name}" has length 7, so Substring(2,
            // 4) gives "name".
            string prop = m.Value.Substring(2, m.Value.Length - 3);

            // The comparison is exact, and names saved through ValidateUpdatingIndexedType are
            // lower case, so a placeholder must use the same case as the stored property_name.
            string xpath = string.Format(CultureInfo.CurrentCulture, "//Result/Item/Relationships/Item[property_name='{0}']", prop);
            if (itmIndexedType.getItemsByXPath(xpath).getItemCount() == 0)
            {
              incorrectProps.Add(prop);
            }

            m = m.NextMatch();
          }
        }

        if (incorrectProps.Count > 0)
        {
          return inn.newError(string.Format(CultureInfo.CurrentCulture, ArasHelper.GetMessage(inn, "ES_NoSuchTemplateProperty"), string.Join(", ", incorrectProps.Distinct().ToList())));
        }

        return indexedTypeItem;
      }

      /// <summary>
      /// Collects the distinct, non-empty "name" values of a result set; it is used both for
      /// Property items and for xPropertyDefinition items, which both carry the name there.
      /// </summary>
      private static List<string> collectPropertiesNames(Item propertiesItm)
      {
        var props = new List<string>();

        for (int i = 0, cnt = propertiesItm.getItemCount(); i < cnt; i++)
        {
          string name = propertiesItm.getItemByIndex(i).getProperty("name", string.Empty);

          if (!string.IsNullOrEmpty(name) && !props.Contains(name))
          {
            props.Add(name);
          }
        }

        return props;
      }

      /// <summary>
      /// Queries Property items of the ItemType referenced by the context's indexed_type whose name
      /// equals any incoming name. Only the name is selected, and the raw apply result, which may
      /// be an error item, is returned.
      /// </summary>
      private static Item GetItemTypeProperties(Item methodContext, List<string> incomingProperties)
      {
        Item itmIndexedType = methodContext.getInnovator().newItem("Property", "get");
        itmIndexedType.setAttribute("select", "name");
        itmIndexedType.setProperty("source_id", methodContext.getProperty("indexed_type"));

        Item itmOr = itmIndexedType.newOR();
        foreach (string prop in incomingProperties)
        {
          itmOr.newOR().setProperty("name", prop);
        }

        itmIndexedType = itmIndexedType.apply();

        return itmIndexedType;
      }

      /// <summary>
      /// Builds one nested query: classification trees linked to the indexed item type through
      /// xClassificationTree_ItemType, with their xClass rows and the xClass_xPropertyDefinition
      /// links whose related definition has one of the incoming names. It returns the matched
      /// definitions, or the error item from apply.
      /// </summary>
      private static Item GetItemTypeImplicitXProperties(Item methodContext, List<string> incomingProperties)
      {
        Item xPropDef = methodContext.newItem("xPropertyDefinition", "get");
        xPropDef.setAttribute("select", "name");

        Item itmOr = xPropDef.newOR();
        foreach (var prop in incomingProperties)
        {
          itmOr.newOR().setProperty("name", prop);
        }

        Item itmXClassTree_ItemType = methodContext.newItem("xClassificationTree_ItemType", "get");
        itmXClassTree_ItemType.setAttribute("select", "id");
        itmXClassTree_ItemType.setProperty("related_id", methodContext.getProperty("indexed_type"));

        Item itmXClass_xPropertyDefinition = methodContext.newItem("xClass_xPropertyDefinition", "get");
        itmXClass_xPropertyDefinition.setAttribute("select", "id,related_id(name)");
        // Only links with inactive = 0 are counted, so a definition bound only through inactive
        // links is not treated as found.
        itmXClass_xPropertyDefinition.setProperty("inactive", "0");
        itmXClass_xPropertyDefinition.setRelatedItem(xPropDef);

        Item itmXClass = methodContext.newItem("xClass", "get");
        itmXClass.setAttribute("select", "id");
        itmXClass.addRelationship(itmXClass_xPropertyDefinition);

        Item itmXClassificationTree = methodContext.newItem("xClassificationTree", "get");
        itmXClassificationTree.setAttribute("select", "id");
        itmXClassificationTree.addRelationship(itmXClassTree_ItemType);
        itmXClassificationTree.addRelationship(itmXClass);

        itmXClassificationTree = itmXClassificationTree.apply();

        if (itmXClassificationTree.isError())
        {
          return itmXClassificationTree;
        }

        // The invariant culture is used because the result is an XPath expression and not text for
        // display.
        string xpath = string.Format(CultureInfo.InvariantCulture, ImplicitXPropertyDefinitionXPathPattern, Item.XPathResultItem);

        return itmXClassificationTree.getItemsByXPath(xpath);
      }

      /// <summary>
      /// Looks for xPropertyDefinition items with an incoming name that are bound directly to the
      /// indexed item type through ItemType_xPropertyDefinition links, and returns them or the
      /// apply error item.
      /// </summary>
      private static Item GetItemTypeExplicitXProperties(Item methodContext, List<string> incomingProperties)
      {
        Item xPropDef = methodContext.newItem("xPropertyDefinition", "get");
        xPropDef.setAttribute("select", "name");

        Item itmOr = xPropDef.newOR();
        foreach (var prop in incomingProperties)
        {
          itmOr.newOR().setProperty("name", prop);
        }

        Item itmItemType_xPropDef = methodContext.newItem("ItemType_xPropertyDefinition", "get");
        itmItemType_xPropDef.setAttribute("select", "related_id(name)");
        itmItemType_xPropDef.setProperty("source_id", methodContext.getProperty("indexed_type"));
        itmItemType_xPropDef.setRelatedItem(xPropDef);

        itmItemType_xPropDef = itmItemType_xPropDef.apply();
        if (itmItemType_xPropDef.isError())
        {
          return itmItemType_xPropDef;
        }

        string xpath = string.Format(CultureInfo.InvariantCulture, ExplicitXPropertyDefinitionXPathPattern, Item.XPathResultItem);

        return itmItemType_xPropDef.getItemsByXPath(xpath);
      }

      /// <summary>
      /// The method uses to check ES is activated
      /// </summary>
      public static Item IsFeatureActivated(Item methodContext)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        Innovator inn = methodContext.getInnovator();

        string userId = inn.getUserID();

        // When licenseHelper is set it is used; otherwise a new LicenseHelper is made for this
        // call. This path passes true as the second argument, while Search passes false.
        if (!(ServerMethods.licenseHelper ?? new LicenseHelper(inn)).IsFeatureActivated(userId, true))
        {
          return inn.newError(ArasHelper.GetMessage(inn, "ES_LicenseVerificationFailed"));
        }

        return methodContext;
      }

      /// <summary>
      /// The method uses to search the elements with similar or match values
      /// </summary>
      /// <param name="methodContext">The search method context which includes result_facets, query_text, rows, start properties.</param>
      /// <returns>The <see cref="Item">item</see> that includes result items. <br/>        
      /// </returns>
      public static Item Search(Item methodContext, object webService = null)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        Innovator inn = methodContext.getInnovator();

        string userId = inn.getUserID();

        // The license check and then the installation check come before any configuration work;
        // either failure returns a localized error item.
        var licenseCtrl = new LicenseHelper(inn);
        if (!licenseCtrl.IsFeatureActivated(userId, false))
        {
          return inn.newError(ArasHelper.GetMessage(inn, "ES_LicenseVerificationFailed"));
        }

        if (!ArasHelper.IsESInstalled(inn))
        {
          return inn.newError(ArasHelper.GetMessage(inn, "ES_ComponentsNotInstalled"));
        }

        // A missing configuration, or one built for another session language, is rebuilt here, and
        // the rebuild also empties the user group cache.
        string langCodeParts = inn.getI18NSessionContext().GetLanguageCode();
        if (configuration == null || !string.Equals(configuration.LanguageCode, langCodeParts))
        {
          InitSearchConfigurations(methodContext);
        }

        List<string> userGroups;
        lock (initSearchConfigurationsLockObject)
        {
          // An empty list from the cache lookup is treated as a cache miss.
          userGroups = SearchHelper.GetUserGroups(usersGroups, userId);
        }
        if (userGroups.Count == 0)
        {
          // On a miss the groups are loaded through Innovator or the given web service; a null
          // webService stays null after the cast.
          userGroups = SearchHelper.GetUserGroups(inn, (IWebService)webService);

          // userGroups still empty - admin cannot get groups of the current user. return empty result
          if (userGroups.Count == 0)
          {
            // Without groups the search cannot be scoped, so a canned empty response from an
            // embedded resource is returned. Nothing is cached, so the next call tries again.
            Item itmEmpty = inn.newItem();
            itmEmpty.loadAML(Utils.GetResource(Assembly.GetExecutingAssembly(), "AML.EmptyResponse.xml"));
            return itmEmpty;
          }

          lock (initSearchConfigurationsLockObject)
          {
            // The loaded list is cached under the lock; the indexer overwrites any entry stored
            // for the user in the meantime.
            usersGroups[userId] = userGroups;
          }
        }

        string queryText = methodContext.getProperty("query_text", string.Empty);

        int start = 0;
        // A missing start gives "0"; a non-numeric value also falls back to 0.
        start = int.TryParse(methodContext.getProperty("start", "0"), out start) ? start : 0;

        int rows = 0;
        // A missing rows gives the default "10", so 10 rows; a present but non-numeric value gives
        // 0.
        rows = int.TryParse(methodContext.getProperty("rows", "10"), out rows) ? rows : 0;

        // Comma-separated facet names requested by the caller; it may be null and is split later.
        string requestFacets = methodContext.getProperty("result_facets");

        List<Facet> resultFacets = new List<Facet>();
        // Facet relationships of the request, with their values and selection state, are rebuilt
        // as Facet objects for SearchHelper.
        Item itmFacets = methodContext.getItemsByXPath("Relationships/Item[@type='Facet']");
        for (int i = 0; i < itmFacets.getItemCount(); i++)
        {
          Item itmFacet = itmFacets.getItemByIndex(i);
          Facet facet = new Facet();
          facet.Name = itmFacet.getProperty("name", string.Empty);

          facet.SolrName = itmFacet.getProperty("solr_name", string.Empty);

          // Empty entries are dropped, e.g. "Part,,Document" gives Part and Document.
          string[] indexedTypes = (itmFacet.getProperty("indexed_types", string.Empty)).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
          foreach (string iType in indexedTypes)
          {
            facet.IndexedTypes.Add(iType);
          }

          int maxCount = 0;
          // max_count is applied only when it parses as an integer of at least -1; for example
          // "-5" or "abc" leaves the Facet default.
          if (int.TryParse(itmFacet.getProperty("max_count", string.Empty), out maxCount) && maxCount >= -1)
          {
            facet.MaxCount = maxCount;
          }

          Item values = itmFacet.getItemsByXPath("Relationships/Item[@type='FacetValue']");
          for (int j = 0; j < values.getItemCount(); j++)
          {
            Item itmValue = values.getItemByIndex(j);

            string val = itmValue.getProperty("value", string.Empty);

            int valueCount = 0;
            // A missing or non-numeric count becomes 0.
            valueCount = int.TryParse(itmValue.getProperty("count", "0"), out valueCount) ? valueCount : 0;

            // A value counts as selected only when is_selected is exactly "1".
            bool isSelected = string.Equals(itmValue.getProperty("is_selected", "0"), "1");

            facet.AddValue(val, valueCount, isSelected);

          }

          resultFacets.Add(facet);
        }

        // The per-user settings supply MaxAnalyzedChars for the query and the label later shown
        // for empty facet values.
        EsSettings esSettings = PreferenceHelper.GetEsSettings(inn, userId);

        // SearchHelper takes its inputs through static properties, so they are all assigned right
        // before SearchItems reads them.
        SearchHelper.Configuration = configuration;
        SearchHelper.QueryText = queryText;
        SearchHelper.StartOffset = start;
        SearchHelper.Rows = rows;
        SearchHelper.Facets = resultFacets;
        SearchHelper.MaxAnalyzedChars = esSettings.MaxAnalyzedChars;
        // When result_facets is absent the null-conditional leaves ResultFacets null; otherwise
        // each name has its year-field prefix removed.
        SearchHelper.ResultFacets = requestFacets?.Split(',').Select(Utils.RemoveYearFieldPrefix).ToList();

        Item searchXmlItm = SearchHelper.SearchItems(inn, userGroups, (IWebService)webService);

        //grab all root ids related to child document(image, attachment and so so) elements
        var rootIdsPropertyItems = searchXmlItm.getItemsByXPath("Relationships/Item[@type='ResultItem']/Relationships/Item[@type='Property' and name='aes_root_ids']/Relationships/Item[@type='Property' and not(value=../../../Item[@type='Property' and name='id']/value)]");
        // The XPath above takes, from each result item, the values of its aes_root_ids property
        // that differ from that item's own id, so a root document is not fetched again for itself.
        int rootIdsPropertyItemsCount = rootIdsPropertyItems.getItemCount();
        // The set drops repeats, e.g. two attachments of the same document yield one root id.
        var rootIds = new HashSet<string>();
        for (int i = 0; i < rootIdsPropertyItemsCount; i++)
        {
          string id = rootIdsPropertyItems.getItemByIndex(i).getProperty("value");
          rootIds.Add(id);
        }

        //receive root documents result items
        Item rootElements = SearchHelper.GetItems(inn, rootIds.ToList(), userGroups, (IWebService)webService);

        // This is the same object as searchXmlItm, not a copy, so the root items added below
        // become part of the search response.
        Item combainedResultElementsItm = searchXmlItm;

        // Attaching extra result item elements to which referenced by file items
        Item extraRootElements = rootElements.getItemsByXPath("Relationships/Item[@type='ResultItem']");
        int extraRootElementsCount = extraRootElements.getItemCount();

        for (int i = 0; i < extraRootElementsCount; i++)
        {
          Item currentElement = extraRootElements.getItemByIndex(i);

          // is_found = "0" flags items that came from the root id lookup rather than from the
          // search itself.
          currentElement.setAttribute("is_found", "0");

          combainedResultElementsItm.addRelationship(currentElement);
        }

        //handling all result according to found in the configuration indexed types
        Item resultElements = combainedResultElementsItm.getItemsByXPath("Relationships/Item[@type='ResultItem']");
        // The counter is reused; it now counts every result item, including the root items
        // appended above.
        extraRootElementsCount = resultElements.getItemCount();
        for (int i = 0; i < extraRootElementsCount; i++)
        {
          Item currentElement = resultElements.getItemByIndex(i);

          // Items without aes_doc_type, or whose type is not in the configuration, keep their data
          // but get none of the display fields below.
          string type = SearchHelper.GetResultItemPropertyValue(currentElement, "aes_doc_type");
          if (string.IsNullOrEmpty(type))
          {
            continue;
          }

          IndexedType indexedType = configuration.IndexedTypes.Find(x => string.Equals(x.Name, type));
          if (indexedType == null)
          {
            continue;
          }
          string elementId = SearchHelper.GetResultItemPropertyValue(currentElement, "id");
          // Highlights whose id matches this result item are handed to the builders of the title,
          // additional info and subtitle fields.
          Item highlights = combainedResultElementsItm.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "Relationships/Item[@type='Highlight' and id='{0}']", elementId));

          currentElement.setProperty("itemtype_color", indexedType.Color);
          currentElement.setProperty("itemtype_icon", indexedType.Icon);
          currentElement.setProperty("itemtype_singular_label", indexedType.Label);
          currentElement.setProperty("title_field", SearchHelper.GetTitleFieldValue(currentElement, highlights, indexedType.TitleTemplate));
          currentElement.setProperty("additional_info_field", SearchHelper.GetAdditionalInfoFieldValue(currentElement, highlights, indexedType.AdditionalInfoTemplate));
          currentElement.setProperty("subtitle_field", SearchHelper.GetSubtitleFieldValue(currentElement, highlights, indexedType.SubtitleTemplate));

          Item resultItemProperties = currentElement.getItemsByXPath("Relationships/Item[@type='Property']");
          for (int j = 0, propsCount = resultItemProperties.getItemCount(); j < propsCount; j++)
          {
            Item resultItemProperty = resultItemProperties.getItemByIndex(j);
            string propName = resultItemProperty.getProperty("name", string.Empty);
            // Only properties configured on the item's indexed type get is_ui and a label; the
            // others are left as returned.
            IndexedProperty indexedProperty = indexedType.IndexedProperties.Find(x => string.Equals(x.Name, propName));
            if (indexedProperty == null)
            {
              continue;
            }

            resultItemProperty.setProperty("is_ui", (indexedProperty.IsUI ? "1" : "0"));
            resultItemProperty.setProperty("label", indexedProperty.Label);
          }
        }

        // The aes_doc_type facet of the request holds the user's item type selection; when the
        // facet is absent, selectedIndexedTypes is null and no selection applies.
        Facet fileExtensionsFacet = resultFacets.Find(x => string.Equals(x.Name, "aes_doc_type"));
        IEnumerable<string> selectedIndexedTypes = fileExtensionsFacet?.Values.Where(x => x.IsSelected).Select(x => x.Value);

        List<string> restultItemTypes = getResultItemTypes(combainedResultElementsItm, selectedIndexedTypes);

        // Facet processing runs last because it needs the item types present in the final result.
        return processFacets(inn, combainedResultElementsItm, restultItemTypes, esSettings);
      }

      /// <summary>
      /// Walks every Facet in the result. Each facet gets a label from its indexed property, or its
      /// base name, and facets that do not fit the result item types are removed. Other facets get
      /// IndexedType items attached and their values labelled. Facets whose base property has
      /// different labels across item types are collected in FacetInfo entries keyed by name and
      /// label, and combineFacets merges them at the end.
      /// </summary>
      private static Item processFacets(Innovator innovator, Item searchResultItm, IEnumerable<string> resultItemTypes, EsSettings esSettings)
      {
        Utils.ThrowIfNull(innovator, "innovator");
        Utils.ThrowIfNull(searchResultItm, "searchResultItm");
        Utils.ThrowIfNull(resultItemTypes, "resultItemTypes");

        Item facetsItms = searchResultItm.getItemsByXPath("Relationships/Item[@type='Facet']");
        int facetsCount = facetsItms.getItemCount();

        List<FacetInfo> facetsWithMultipleLabels = new List<FacetInfo>();

        for (int i = 0; i < facetsCount; i++)
        {
          Item facetItm = facetsItms.getItemByIndex(i);

          string name = facetItm.getProperty("name", string.Empty);
          // Lookups use the name with its year-field prefix removed, while grouping uses the full
          // facet name.
          string baseProperty = Utils.RemoveYearFieldPrefix(name);
          string solrName = facetItm.getProperty("solr_name", string.Empty);
          string facetItemType = facetItm.getProperty("itemtype", string.Empty);

          IndexedProperty indexedProperty = getIndexedProperty(baseProperty, facetItemType);

          // Without a configured indexed property, the base property name itself becomes the
          // label.
          string label = indexedProperty?.Label ?? baseProperty;

          bool hasMultipleLabels = configuration.PropertiesWithDifferentLabels.Contains(baseProperty);

          // The existing entry for this name and label, if an earlier facet already created one.
          FacetInfo facetInfo = facetsWithMultipleLabels.Find(x => string.Equals(x.Name, name) && string.Equals(x.Label, label));

          // The aes_doc_type and aes_root_types facets skip the redundancy check and get no
          // IndexedType items attached.
          if (!solrName.Equals("aes_doc_type") && !solrName.Equals("aes_root_types"))
          {
            // getFacetIndexedTypes throws when indexedProperty is null, so every facet other than
            // those two must resolve through getIndexedProperty.
            List<IndexedType> facetIndexedTypes = getFacetIndexedTypes(indexedProperty);
            if (isFacetRedundant(facetItm, facetIndexedTypes, resultItemTypes))
            {
              // A redundant facet is removed from the response and is not labelled or counted.
              searchResultItm.removeRelationship(facetItm);
              continue;
            }

            // For a multi-label property only the first facet with a given name and label creates
            // the entry and collects its IndexedType items; later facets in that group skip this
            // block. Single-label facets get the items attached directly.
            if (!hasMultipleLabels || facetInfo == null)
            {
              if (hasMultipleLabels)
              {
                facetInfo = new FacetInfo(solrName, name, label);
                facetsWithMultipleLabels.Add(facetInfo);
              }

              for (int k = 0; k < facetIndexedTypes.Count; k++)
              {
                IndexedType iProp = facetIndexedTypes[k];

                if (hasMultipleLabels)
                {
                  facetInfo.FacetIndexedTypeItems.Add(createIndexedTypeItem(innovator, iProp));
                }
                else
                {
                  facetItm.addRelationship(createIndexedTypeItem(innovator, iProp));
                }
              }
            }
          }

          facetItm.setProperty("label", label);

          Item facetValues = facetItm.getItemsByXPath("Relationships/Item[@type='Property']");
          for (int j = 0; j < facetValues.getItemCount(); j++)
          {
            Item facetValue = facetValues.getItemByIndex(j);

            string facetValueName = facetValue.getProperty("name", string.Empty);
            // The value holds the count and must parse as an integer; an empty or non-numeric
            // value throws a FormatException.
            int facetValueCount = int.Parse(facetValue.getProperty("value", string.Empty), CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(facetValueName))
            {
              // An empty value name is shown with the label from the user's settings.
              facetValue.setProperty("label", esSettings.EmptyFilterValueLabel);
            }

            // For ES default properties the value is an indexed type name, so the type's label
            // replaces it, falling back to the name when no type matches.
            if (SearchHelper.IsESDefaultProperty(indexedProperty))
            {
              string valueLabel = configuration.IndexedTypes.Find(it => string.Equals(it.Name, facetValueName))?.Label ?? facetValueName;
              facetValue.setProperty("label", valueLabel);
            }

            // Counts are summed per value across facets with the same name and label. Example:
            // "steel" with 3 in one facet and 2 in another becomes 5.
            if (hasMultipleLabels)
            {
              if (facetInfo != null)
              {
                if (!facetInfo.FacetValuesData.ContainsKey(facetValueName))
                {
                  facetInfo.FacetValuesData.Add(facetValueName, facetValueCount);
                }
                else
                {
                  facetInfo.FacetValuesData[facetValueName] += facetValueCount;
                }
              }
              else
              {
                // Reached when the creation block above was skipped, as for the aes_doc_type and
                // aes_root_types facets; the later values of this facet then add to the new entry.
                facetInfo = new FacetInfo(solrName, name, label);

                facetInfo.FacetValuesData.Add(facetValueName, facetValueCount);

                facetsWithMultipleLabels.Add(facetInfo);
              }
            }
          }
        }

        return combineFacets(innovator, searchResultItm, facetsWithMultipleLabels);
      }

      /// <summary>
      /// For each collected FacetInfo, removes the existing facets with the same name and label and
      /// appends one new Facet. The new facet holds the gathered IndexedType items and one Property
      /// per value, carrying the summed count as an int.
      /// </summary>
      private static Item combineFacets(Innovator innovator, Item searchResultItm, List<FacetInfo> facetsWithMultipleLabels)
      {
        foreach (FacetInfo facetInfo in facetsWithMultipleLabels)
        {
          string name = facetInfo.Name;
          Item existedFacetsWithSameField = searchResultItm.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "Relationships/Item[@type='Facet' and name='{0}']", name));
          int existedFacetsCount = existedFacetsWithSameField.getItemCount();
          for (int i = 0; i < existedFacetsCount; i++)
          {
            Item existedFacet = existedFacetsWithSameField.getItemByIndex(i);
            // Only facets with the same label are removed, so a facet sharing the name but
            // labelled differently stays; it has its own entry.
            if (string.Equals(existedFacet.getProperty("label", string.Empty), facetInfo.Label))
            {
              searchResultItm.removeRelationship(existedFacet);
            }
          }

          Item newFacetItm = ArasHelper.NewItem(innovator, "Facet");

          newFacetItm.setProperty("name", facetInfo.Name);
          newFacetItm.setProperty("solr_name", facetInfo.SolrName);
          foreach (var iProp in facetInfo.FacetIndexedTypeItems)
          {
            newFacetItm.addRelationship(iProp);
          }

          foreach (KeyValuePair<string, int> valuesData in facetInfo.FacetValuesData)
          {
            string itemName = valuesData.Key;
            int itemCount = valuesData.Value;

            Item propsItm = ArasHelper.NewItem(innovator, "Property");
            propsItm.setProperty("name", itemName);
            // Counts are written with the invariant culture, matching how processFacets parses
            // them.
            propsItm.setProperty("value", itemCount.ToString(CultureInfo.InvariantCulture));
            propsItm.setProperty("value_type", "int");

            newFacetItm.addRelationship(propsItm);
          }

          newFacetItm.setProperty("label", facetInfo.Label);

          searchResultItm.addRelationship(newFacetItm);
        }

        return searchResultItm;
      }

      /// <summary>
      /// The property defined on the facet's own item type wins; otherwise the first configured
      /// property with that name and a non-empty label is used. When neither exists the result is
      /// null.
      /// </summary>
      private static IndexedProperty getIndexedProperty(string name, string itemType)
      { 
        return configuration.IndexedTypes.Find(x => string.Equals(x.Name, itemType))?.IndexedProperties?.Find(x => string.Equals(x.Name, name))
          ?? configuration.Properties.Find(x => string.Equals(x.Name, name) && !string.IsNullOrEmpty(x.Label));
      }

      //Finds Indexed Types which contain provided indexed propery
      private static List<IndexedType> getFacetIndexedTypes(IndexedProperty indexedProperty)
      {
        Utils.ThrowIfNull(indexedProperty, "indexedProperty");

        string propertyName = indexedProperty.Name;

        // Language-specific names carry "_" plus the language code, and the last such suffix is
        // cut off. Example: "description_de" with LanguageCode "de" gives "description".
        if (SearchHelper.IsAnotherLanguageNeeded(indexedProperty))
        {
          propertyName = propertyName.Substring(0, propertyName.LastIndexOf("_" + configuration.LanguageCode, StringComparison.Ordinal));
        }

        // A type qualifies when it has a property with the same base name and label that is marked
        // as a facet, or when the type is named "File".
        return configuration.IndexedTypes.FindAll(iType => iType.IndexedProperties.Any(iProp => string.Equals(iProp.Name, propertyName) && string.Equals(iProp.Label, indexedProperty.Label) && (iProp.IsFacet || string.Equals(iType.Name, "File"))));
      }

      /// <summary>
      /// Builds a new IndexedType item carrying the name, labels and icon of the type; it is only
      /// attached to facets and never applied.
      /// </summary>
      private static Item createIndexedTypeItem(Innovator innovator, IndexedType indexedType)
      {

        Utils.ThrowIfNull(innovator, "innovator");
        Utils.ThrowIfNull(indexedType, "indexedType");

        Item iTypeItem = ArasHelper.NewItem(innovator, "IndexedType");
        iTypeItem.setProperty("name", indexedType.Name);
        iTypeItem.setProperty("label", indexedType.Label);
        iTypeItem.setProperty("label_plural", indexedType.LabelPlural);
        iTypeItem.setProperty("icon", indexedType.Icon);
        return iTypeItem;
      }

      /// <summary>
      /// The names of the aes_doc_type facet values are the item types present in the result. When
      /// the user selected types, only those are kept; for example result [Part, Document, File]
      /// with selection [Part] gives [Part].
      /// </summary>
      private static List<string> getResultItemTypes(Item searchResultItm, IEnumerable<string> selectedItemTypes)
      {
        Utils.ThrowIfNull(searchResultItm, "searchResultItm");

        List<string> result = new List<string>();

        Item itmFacetItemType = searchResultItm.getItemsByXPath("Relationships/Item[@type='Facet' and name='aes_doc_type']/Relationships/Item[@type='Property']");
        for (int i = 0, cnt = itmFacetItemType.getItemCount(); i < cnt; i++)
        {
          Item itmPropertyItemType = itmFacetItemType.getItemByIndex(i);
          result.Add(itmPropertyItemType.getProperty("name"));
        }


        if (selectedItemTypes != null && selectedItemTypes.Count() > 0)
        {
          return result.Intersect(selectedItemTypes).ToList();
        }

        return result;
      }

      /// <summary>
      /// With no result types a facet is never redundant. A facet with its own itemtype is
      /// redundant when none of its indexed types has that name; otherwise it is redundant when
      /// none of its indexed types occurs among the result types. Example: types [Part] and result
      /// types [Document] make it redundant.
      /// </summary>
      private static bool isFacetRedundant(Item facetItm, IEnumerable<IndexedType> facetIndexedTypes, IEnumerable<string> resultItemTypes)
      {
        string facetItemType = facetItm.getProperty("itemtype", string.Empty);

        if (resultItemTypes.Count() != 0)
        {
          return !string.IsNullOrEmpty(facetItemType) ? facetIndexedTypes.Select(x => x.Name).Intersect(new[] { facetItemType }).Count() == 0
            : facetIndexedTypes.Select(x => x.Name).Intersect(resultItemTypes).Count() == 0;
        }

        return false;
      }

      /// <summary>
      /// The method uses to get available file processors
      /// </summary>
      /// <param name="methodContext">The request method context which includes file_preprocessors tag.</param>
      /// <returns>The <see cref="Item">item</see> that includes response data  which contains info about file processors. <br/>        
      /// </returns>
      public static Item GetFileProcessors(Item methodContext, object webService = null)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        Innovator inn = methodContext.getInnovator();

        // The request is built from the cluster URL and crypto password stored in Innovator; a
        // given web service replaces the request's default one.
        var fileProcessorsServiceRequest = new GetFileProcessorsServiceRequest(ArasHelper.GetClusterUrl(inn), ArasHelper.GetCryptoPassword(inn));
        if (webService != null)
        {
          fileProcessorsServiceRequest.WebService = (IWebService)webService;
        }

        // Run completes the call before IsError and GetResponse are read.
        fileProcessorsServiceRequest.Run();

        if (fileProcessorsServiceRequest.IsError())
        {
          return inn.newError(fileProcessorsServiceRequest.GetErrorMessage());
        }

        Item resultItm = inn.newItem();
        // The XSLT embedded next to the request type turns the service response into AML.
        resultItm.loadAML(Utils.ApplyXsltToXml(fileProcessorsServiceRequest.GetResponse(), Utils.GetResource(Assembly.GetAssembly(fileProcessorsServiceRequest.GetType()), "XSLT.FILE_PROCESSOR.xslt")));

        return resultItm;
      }

      public static Item InternalReindex(Item methodContext, object webService = null)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        InternalReindexAction action;
        // Enum.TryParse with its default options matches names case-sensitively and also accepts
        // numeric strings.
        if (!Enum.TryParse(methodContext.getProperty("action", string.Empty), out action))
        {
          throw new ArgumentException("\"action\" parameter has incorrect value.");
        }

        int pageSize = 1;//dummy init, the exception will be raised below if it will be needed
        // page_size is required only for the two queue actions and must be a positive integer; "0"
        // or "abc" throws.
        if (action == InternalReindexAction.IndexCurrentRootQueue || action == InternalReindexAction.IndexCurrentChildrenQueue)
        {
          if (!int.TryParse(methodContext.getProperty("page_size", "0"), out pageSize) || pageSize <= 0)
          {
            throw new ArgumentException("\"page_size\" parameter has incorrect value.");
          }
        }

        Innovator innovator = methodContext.getInnovator();

        var internalReindexServiceRequest = new InternalReindexServiceRequest(ArasHelper.GetClusterUrl(innovator), ArasHelper.GetCryptoPassword(innovator))
        {
          Action = action,
          PageSize = pageSize
        };
        if (webService != null)
        {
          internalReindexServiceRequest.WebService = (IWebService)webService;
        }

        internalReindexServiceRequest.Run();

        if (internalReindexServiceRequest.IsError())
        {
          return innovator.newError(internalReindexServiceRequest.GetErrorMessage());
        }

        Item resultItm = innovator.newItem();
        // An empty AML result is returned for every action except GetIndexingStatus, whose
        // response is transformed below.
        resultItm.loadAML("<AML></AML>");

        if (action == InternalReindexAction.GetIndexingStatus)
        {
          resultItm.loadAML(Utils.ApplyXsltToXml(internalReindexServiceRequest.GetResponse(), Utils.GetResource(Assembly.GetAssembly(internalReindexServiceRequest.GetType()), "XSLT.INTERNAL_REINDEX.xslt")));
        }

        return resultItm;
      }

      /// <summary>
      /// Builds a result of ES_IndexedProperty items describing the facet properties, one per
      /// distinct name and label pair. Ids are SHA-256 hashes of name plus label, so the same pair
      /// always gets the same id; a non-empty itemIds restricts the output to those ids.
      /// </summary>
      public static Item GetFacetProperties(Innovator innovator, List<string> itemIds)
      {
        Utils.ThrowIfNull(innovator, "innovator");
        Utils.ThrowIfNull(itemIds, "itemIds");

        string currentLangCode = innovator.getI18NSessionContext().GetLanguageCode();
        if (configuration == null || !string.Equals(configuration.LanguageCode, currentLangCode))
        {
          InitSearchConfigurations(innovator.newItem());
        }

        // The two system facets are excluded, and GroupBy keeps the first property for each name
        // and label pair.
        List<IndexedProperty> props = configuration.Properties
          .FindAll(x => x.IsFacet && !string.Equals(x.Name, "aes_root_types") && !string.Equals(x.Name, "aes_doc_type"))
          .GroupBy(x => new { x.Name, x.Label })
          .Select(x => x.First())
          .ToList();

        var props1 = new Dictionary<string, IndexedProperty>();

        foreach (IndexedProperty indexedProperty in props)
        {
          string id = Utils.GetSHA256Hash(indexedProperty.Name + indexedProperty.Label);
          // An empty itemIds means every facet property is returned.
          if (!itemIds.Any() || (itemIds.Any() && itemIds.Contains(id)))
          {
            props1.Add(id, indexedProperty);
          }
        }

        string result = string.Empty;
        foreach (KeyValuePair<string, IndexedProperty> kv in props1)
        {
          string id = kv.Key;
          IndexedProperty facetProperty = kv.Value;

          Item itmFacetProperty = innovator.newItem("ES_IndexedProperty");
          itmFacetProperty.setID(id);

          // These attributes are removed so the serialized XML carries none of the new-item flags.
          itmFacetProperty.removeAttribute("isTemp");
          itmFacetProperty.removeAttribute("isNew");
          itmFacetProperty.removeAttribute("isDirty");

          itmFacetProperty.setProperty("property_name", facetProperty.Name);
          itmFacetProperty.setProperty("property_label", facetProperty.Label);

          // Lists every indexed type that has a facet property with the same name and label,
          // joined with ", " after removing repeats.
          var itemTypeNames = configuration.IndexedTypes
            .Where(it => it.IndexedProperties.Any(p => p.IsFacet && string.Equals(facetProperty.Name, p.Name) && string.Equals(facetProperty.Label, p.Label)))
            .Select(it => it.Name)
            .ToList();

          itmFacetProperty.setProperty("indexed_type", string.Join(", ", itemTypeNames.Distinct().ToArray()));

          result += itmFacetProperty.dom.OuterXml;
        }

        // The concatenated item XML is inserted at {0} of the embedded SOAP result template.
        string aml = string.Format(CultureInfo.InvariantCulture, Utils.GetResource(Assembly.GetExecutingAssembly(), "AML.SoapResult.xml"), result);

        Item itmFacetProperties = innovator.newItem();
        itmFacetProperties.loadAML(aml);

        return itmFacetProperties;
      }

      /// <summary>
      /// The method is used for changing status of service components
      /// </summary>
      /// <param name="methodContext">The request method context which includes service component tags</param>
      /// <returns>The <see cref="Item">item</see> that includes modified method context</returns>
      public static Item GetServiceComponent(Item methodContext)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        // Green for active, red for notactive, orange for stopping; each status is looked up in
        // this map.
        Dictionary<string, string> colors = new Dictionary<string, string>() { { "active", "#a5d6a7" }, { "notactive", "#ef9a9a" }, { "stopping", "#ffcc80" } };
        for (int i = methodContext.getItemCount(), j = 0; j < i; j++)
        {
          Item item = methodContext.getItemByIndex(j);

          string statusColorValue = string.Empty;
          string parserStatusColorValue = string.Empty;

          bool hasStatus = true;
          bool hasParserStatus = true;

          string statusValue = item.getProperty("status", string.Empty);
          // An empty status is still given a colour, but the colour property is written only when
          // the status was present.
          if (string.IsNullOrEmpty(statusValue))
          {
            hasStatus = false;
          }

          // Any status not in the map, such as "starting", is treated as notactive and shown red.
          if (!colors.ContainsKey(statusValue))
          {
            statusValue = "notactive";
          }

          string parserStatusValue = item.getProperty("xp-es_parser_status", string.Empty);
          if (string.IsNullOrEmpty(parserStatusValue))
          {
            hasParserStatus = false;
          }

          if (!colors.ContainsKey(parserStatusValue))
          {
            parserStatusValue = "notactive";
          }

          statusColorValue = colors[statusValue];
          parserStatusColorValue = colors[parserStatusValue];

          string modifiedOnValue = item.getProperty("modified_on", string.Empty);
          if (!string.IsNullOrEmpty(modifiedOnValue))
          {
            DateTime now = DateTime.Now;
            DateTime modifiedOn = DateTime.Parse(modifiedOnValue, CultureInfo.InvariantCulture);

            double totalSec = (now - modifiedOn).TotalSeconds;

            // Staleness overrides both colours: a notactive status or a modified_on 180 seconds or
            // more ago turns both red, and 90 to under 180 seconds turns both orange. Example: 120
            // seconds gives orange even for an active status.
            if (string.Equals(statusValue, "notactive") || totalSec >= 180)
            {
              statusColorValue = "#ef9a9a";
              parserStatusColorValue = "#ef9a9a";
            }
            else if (totalSec >= 90 && totalSec < 180)
            {
              statusColorValue = "#ffcc80";
              parserStatusColorValue = "#ffcc80";
            }
          }

          // Colour properties are written only for the statuses that were present on the item.
          if (hasStatus)
          {
            item.setProperty("status_color", statusColorValue);
          }

          if (hasParserStatus)
          {
            item.setProperty("xp-es_parser_status_color", parserStatusColorValue);
          }
        }

        return methodContext;
      }

      /// <summary>
      /// Fills property_data_type and property_label on each ES_IndexedProperty in the context from
      /// the matching Property of the indexed type's ItemType, or from the xPropertyDefinition when
      /// the name starts with "xp-". Items whose type or property cannot be found are left
      /// unchanged.
      /// </summary>
      public static Item SetPropertyData(Item methodContext)
      {
        Utils.ThrowIfNull(methodContext, "methodContext");

        Innovator innovator = methodContext.getInnovator();

        // A set, so indexed types shared by several rows are queried once.
        HashSet<string> indexedTypeIds = new HashSet<string>();
        int itemCount = methodContext.getItemCount();
        for (int i = 0; i < itemCount; i++)
        {
          Item item = methodContext.getItemByIndex(i);
          indexedTypeIds.Add(item.getProperty("source_id", string.Empty));
        }

        // One query for every indexed type, built from an embedded template that takes the
        // comma-joined ids.
        string aml = string.Format(CultureInfo.InvariantCulture, Utils.GetResource(Assembly.GetExecutingAssembly(), "AML.PropertiesByIndexedType.xml"), string.Join(",",
          indexedTypeIds));
        Item indexedType = innovator.newItem();
        indexedType.loadAML(aml);
        indexedType = indexedType.apply();

        if (!indexedType.isError())
        {
          for (int i = 0; i < itemCount; i++)
          {
            Item item = methodContext.getItemByIndex(i);

            string indexedTypeId = item.getProperty("source_id", string.Empty);
            Item itemType = indexedType.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "//Result/Item[@id='{0}']/indexed_type/Item[@type='ItemType']", indexedTypeId));
            // Only an indexed type that resolves to exactly one ItemType is processed.
            if (itemType.getItemCount() == 1)
            {
              // A second query per row reads the xProperties of that item type.
              string aml1 = string.Format(CultureInfo.InvariantCulture, Utils.GetResource(Assembly.GetExecutingAssembly(), "AML.XPropertiesByItemType.xml"), itemType.getID());
              Item xProperties = innovator.newItem();
              xProperties.loadAML(aml1);
              xProperties = xProperties.apply();

              // The ItemType node and the xProperty items are joined into one AML document so a
              // single XPath can search both.
              StringBuilder aml2 = new StringBuilder("<AML>");
              aml2.Append(itemType.node.OuterXml);

              if (!xProperties.isError())
              {
                for (int j = xProperties.getItemCount(), m = 0; m < j; m++)
                {
                  aml2.Append(xProperties.getItemByIndex(m).node.OuterXml);
                }
              }

              aml2.Append("</AML>");

              Item method = innovator.newItem();
              method.loadAML(aml2.ToString());

              string propertyName = item.getProperty("property_name", string.Empty);

              // Example: "xp-color" is looked for among the xPropertyDefinition items, and "name"
              // among the ItemType's Property relationships.
              string xpathPattern = propertyName.StartsWith("xp-", StringComparison.OrdinalIgnoreCase)
                ? "//Item[@type='xPropertyDefinition' and name='{0}']"
                : "/AML/Item/Relationships/Item[@type='Property' and name='{0}']";

              string xpath = string.Format(CultureInfo.InvariantCulture, xpathPattern, propertyName);

              Item property = method.getItemsByXPath(xpath);
              if (property.getItemCount() > 0)
              {
                // When several items match, the first one supplies the data type and label.
                property = property.getItemByIndex(0);

                item.setProperty("property_data_type", property.getProperty("data_type", string.Empty));
                item.setProperty("property_label", property.getProperty("label", string.Empty));
              }
            }
          }
        }

        return methodContext;
      }

      public static Item ResetAllConfigurations(Item methodContext)
      {
        Aras.ES.Common.Utils.ThrowIfNull(methodContext, "methodContext");

        Aras.IOM.Innovator inn = methodContext.getInnovator();

        // Reads the ids of every ES_IndexedConfiguration; an error item from this query is
        // returned as an error.
        Aras.IOM.Item esIndexedConfig = inn.newItem("ES_IndexedConfiguration", "get");
        esIndexedConfig.setAttribute("select", "id");
        esIndexedConfig = esIndexedConfig.apply();

        if (esIndexedConfig.isError())
        {
          return inn.newError(esIndexedConfig.getErrorString());
        }

        int itemCount = esIndexedConfig.getItemCount();

        List<string> indexedConfigIdList = new List<string>();

        for (int i = 0; i < itemCount; i++)
        {
          Aras.IOM.Item itmConfig = esIndexedConfig.getItemByIndex(i);
          string id = itmConfig.getID();

          indexedConfigIdList.Add(id);
        }

        // One edit with an idlist updates every configuration in a single request, setting
        // reset_on to the current corporate time.
        Aras.IOM.Item method = inn.newItem("ES_IndexedConfiguration", "edit");
        method.setAttribute("idlist", String.Join(",", indexedConfigIdList));
        method.setProperty("reset_on", getCorporateTimeInNeutralFormat(inn));

        method = method.apply();
        if (method.isError())
        {
          return inn.newError(method.getErrorString());
        }

        return methodContext;
      }

      public static Item ResetConfiguration(Item methodContext)
      {
        Aras.ES.Common.Utils.ThrowIfNull(methodContext, "methodContext");

        Aras.IOM.Innovator inn = methodContext.getInnovator();

        // Only the first ES_IndexedConfiguration in the request is reset; it is reused as a get
        // request to read its stored state.
        Aras.IOM.Item esIndexedConfig = methodContext.getItemsByXPath("//Item[@type='ES_IndexedConfiguration'][1]");
        esIndexedConfig.setAction("get");
        esIndexedConfig = esIndexedConfig.apply();

        if (!esIndexedConfig.isError())
        {
          // A lock status of 1 uses update and any other value uses edit.
          esIndexedConfig.setAction(esIndexedConfig.getLockStatus() == 1 ? "update" : "edit");
          esIndexedConfig.setProperty("reset_on", getCorporateTimeInNeutralFormat(inn));

          esIndexedConfig = esIndexedConfig.apply();
        }

        // This catches an error from either the read or the update.
        if (esIndexedConfig.isError())
        {
          return inn.newError(esIndexedConfig.getErrorString());
        }

        return methodContext;
      }

      private static string getCorporateTimeInNeutralFormat(Innovator innovator)
      {
        I18NSessionContext ctx = innovator.getI18NSessionContext();
        int corporateToLocalOffset = ctx.GetCorporateToLocalOffset();

        // The offset is added in minutes to local time, e.g. an offset of 60 moves the time one
        // hour forward, and the result is converted to a neutral date string.
        DateTime localDateTime = DateTime.Now.AddMinutes(corporateToLocalOffset);
        return ctx.ConvertToNeutral(localDateTime.ToString(CultureInfo.InvariantCulture), "date");
      }

      /// <summary>
      /// Queues one ES_Command for the agent. With configurations in the request it asks for
      /// ResetQueueByCriteria, passing their names and ids as JSON; without them it asks for
      /// ResetQueueAll.
      /// </summary>
      public static Item PushResetQueueCommand(Item methodContext)
      {
        Aras.ES.Common.Utils.ThrowIfNull(methodContext, "methodContext");
        Aras.IOM.Innovator inn = methodContext.getInnovator();

        Item indexedConfigurations = methodContext.getItemsByXPath("//Item[@type='ES_IndexedConfiguration']");
        int indexedConfigurationsCount = indexedConfigurations.getItemCount();

        Item itemCommand = inn.newItem("ES_Command");
        // UtcNow ticks give each command a larger order value than commands created earlier.
        itemCommand.setProperty("command_order", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        itemCommand.setProperty("producer", "Innovator");
        itemCommand.setProperty("consumer", "Agent");
        itemCommand.setProperty("status", "New");

        if (indexedConfigurationsCount > 0)
        {
          // The JSON has the shape {"Configurations": [{"RootTypeName": ..., "ConfigurationId":
          // ...}]}, with one entry per configuration in the request.
          JObject parameters = new JObject();

          JArray configs = new JArray();

          for (int idx = 0; idx < indexedConfigurationsCount; idx++)
          {
            JObject config = new JObject();
            Item item = indexedConfigurations.getItemByIndex(idx);

            config.Add("RootTypeName", item.getProperty("name"));
            config.Add("ConfigurationId", item.getID());

            configs.Add(config);
          }

          parameters.Add("Configurations", configs);

          itemCommand.setProperty("command", "ResetQueueByCriteria");
          itemCommand.setProperty("parameters", parameters.ToString());
        }
        else
        {
          itemCommand.setProperty("command", "ResetQueueAll");
        }

        return CommandBus.PushCommands(inn, itemCommand);
      }

      #endregion Methods

      #region Internal Members

      /// <summary>
      /// When set, IsFeatureActivated uses this helper instead of creating one; Search always
      /// creates its own.
      /// </summary>
      internal static ILicenseHelper licenseHelper = null;

      #endregion
    }
}
