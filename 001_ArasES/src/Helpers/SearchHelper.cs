/*
 * Builds queries for an external search service, runs them, and turns the results into Aras items
 * and display strings. The static properties hold shared query state (text, paging, facets,
 * configuration, requested result facets), and SearchItems reads them, so callers must set them
 * before each search. SearchItems, GetItems and GetUserGroups each create a SearchServiceRequest,
 * add filter facets to Fq, and run it. Each throws InvalidOperationException when the service
 * reports an error, and otherwise turns the response into AML through the embedded RESPONSE XSLT.
 * The group list from GetUserGroups is what the other two expect as userGroups, limiting hits
 * through the "aes_can_disc" field. The template methods read Property relationships of those
 * result items to fill "${name}" placeholders for titles, subtitles and additional info.
 */
namespace Aras.ES.Helpers {
	using Aras.ES.Common;
	using Aras.ES.Common.BAL;
	using Aras.ES.Common.SAL;
	using Aras.ES.Common.VO;
	using Aras.ES.Configurations;
	using Aras.IOM;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Reflection;
	using System.Text.RegularExpressions;

	internal static class SearchHelper {
		#region Constants
		private const string DATETYPE_ML_STRING = "ml_string";
		private const string DATETYPE_DATE = "date";
		private const string DATETYPE_ITEM = "item";
		#endregion
		#region Properties
		/// <summary>
		/// These static properties are shared by every caller in the process. SearchItems needs
		/// Facets and Configuration to be non-null, because it calls Exists on Facets and reads
		/// RootTypes and IndexedTypes without null checks.
		/// </summary>
		public static string QueryText { get; set; }
		public static int StartOffset { get; set; }
		public static int Rows { get; set; }
		public static List<Facet> Facets { get; set; }
		public static Configuration Configuration { get; set; }
		public static int MaxAnalyzedChars { get; set; }
		/// <summary>
		/// Names of the facet properties whose fields should be returned; null means every facet
		/// property in Configuration is used.
		/// </summary>
		public static List<string> ResultFacets { get; set; }
		#endregion
		#region Search
		/// <summary>
		/// Builds a full-text faceted search from the static properties, restricted to the given
		/// user groups. It returns the service response converted into an Aras item.
		/// </summary>
		public static Item SearchItems(Innovator innovator, List<string> userGroups, IWebService webService = null) {
			Utils.ThrowIfNull(innovator, "innovator");
			Utils.ThrowIfNull(userGroups, "userGroups");
			SearchServiceRequest searchRequest = new SearchServiceRequest(ArasHelper.GetClusterUrl(innovator), ArasHelper.GetCryptoPassword(innovator));
			if (webService != null) {
				searchRequest.WebService = webService;
			}
			searchRequest.Q = SearchHelper.QueryText;
			// The highlight query is the search text itself, so highlights mark the matched terms.
			searchRequest.Hl = SearchHelper.QueryText;
			searchRequest.Start = SearchHelper.StartOffset;
			searchRequest.Rows = SearchHelper.Rows;
			searchRequest.Facet = true;
			searchRequest.MaxAnalyzedChars = SearchHelper.MaxAnalyzedChars;
			Facet canBeDiscoveredFacet = new Facet();
			canBeDiscoveredFacet.SolrName = "aes_can_disc";
			foreach (string userGroup in userGroups) { canBeDiscoveredFacet.AddValue(userGroup, 0, true); }
			searchRequest.Fq.Add(canBeDiscoveredFacet);
			// The default restriction to the configured root types is added only when the caller's
			// facets carry no "aes_root_types" filter. A caller-supplied one is added by the loop
			// below instead.
			if (!SearchHelper.Facets.Exists(x => string.Equals(x.SolrName, "aes_root_types"))) {
				Facet rootTypesFacet = new Facet();
				rootTypesFacet.SolrName = "aes_root_types";
				foreach (string rootType in SearchHelper.Configuration.RootTypes) {
					rootTypesFacet.AddValue(rootType, 0, true);
				}
				searchRequest.Fq.Add(rootTypesFacet);
			}
			// The document-type filter is built from the configured types and the caller's facets,
			// so the caller's own "aes_doc_type" facet is skipped in the next loop to avoid
			// sending a second filter on that field.
			addDocTypeFacet(searchRequest);
			foreach (Facet facet in SearchHelper.Facets) {
				if (!string.Equals(facet.SolrName, "aes_doc_type")) {
					searchRequest.Fq.Add(facet);
				}
			}
			// Every facet property falls into exactly one of these two lists. Pivot fields are the
			// non-"aes_" facets with different labels, and plain fields are all the other facets.
			IList<string> pivotFields = getFields(SearchHelper.ResultFacets, true);
			IList<string> fields = getFields(SearchHelper.ResultFacets, false);
			IList<string> facetMissingFields = getFacetMissingFields(SearchHelper.ResultFacets);
			foreach (string field in pivotFields) { searchRequest.PivotFields.Add(field); }
			foreach (string field in fields) { searchRequest.Fields.Add(field); }
			foreach (string field in facetMissingFields) { searchRequest.FacetMissingFields.Add(field); }
			searchRequest.Run();
			if (searchRequest.IsError()) {
				throw new InvalidOperationException(searchRequest.GetErrorMessage());
			}
			Item result = innovator.newItem();
			result.loadAML(Utils.ApplyXsltToXml(searchRequest.GetResponse(), Utils.GetResource(Assembly.GetExecutingAssembly(), "XSLT.RESPONSE.xslt")));
			return result;
		}
		#endregion
		#region Get
		/// <summary>
		/// Fetches specific items by id, still limited to what the given user groups may discover.
		/// </summary>
		public static Item GetItems(Innovator innovator, List<string> ids, List<string> userGroups, IWebService webService = null) {
			Utils.ThrowIfNull(innovator, "innovator");
			Utils.ThrowIfNull(ids, "ids");
			Utils.ThrowIfNull(userGroups, "userGroups");
			// An empty id list returns a canned empty AML response without contacting the service.
			if (ids.Count == 0) {
				Item emptyResult = innovator.newItem();
				emptyResult.loadAML(Utils.GetResource(Assembly.GetExecutingAssembly(), "AML.EmptyResponse.xml"));
				return emptyResult;
			}
			SearchServiceRequest searchRequest = new SearchServiceRequest(ArasHelper.GetClusterUrl(innovator), ArasHelper.GetCryptoPassword(innovator));
			if (webService != null) {
				searchRequest.WebService = webService;
			}
			Facet canBeDiscoveredFacet = new Facet();
			canBeDiscoveredFacet.SolrName = "aes_can_disc";
			foreach (string userGroup in userGroups) { canBeDiscoveredFacet.AddValue(userGroup, 0, true); }
			searchRequest.Fq.Add(canBeDiscoveredFacet);
			Facet idsFacet = new Facet();
			idsFacet.SolrName = "id";
			foreach (string id in ids) { idsFacet.AddValue(id, 0, true); }
			searchRequest.Fq.Add(idsFacet);
			searchRequest.Run();
			if (searchRequest.IsError()) {
				throw new InvalidOperationException(searchRequest.GetErrorMessage());
			}
			Item result = innovator.newItem();
			result.loadAML(Utils.ApplyXsltToXml(searchRequest.GetResponse(), Utils.GetResource(Assembly.GetExecutingAssembly(), "XSLT.RESPONSE.xslt")));
			return result;
		}
		#endregion
		#region Groups
		/// <summary>
		/// Collects the group codes for the current user from UserGroupRecord entries in the queue
		/// index. Identity "0" is always searched, and the user index is added when present.
		/// </summary>
		public static List<string> GetUserGroups(Innovator innovator, IWebService webService) {
			Utils.ThrowIfNull(innovator, "innovator");
			List<string> result = new List<string>();
			List<string> identityIds = new List<string>() { "0" };
			string userIndex = ArasHelper.GetUserIndex(innovator);
			if (!string.IsNullOrEmpty(userIndex)) {
				identityIds.Add(userIndex);
			}
			SearchServiceRequest searchRequest = new SearchServiceRequest(ArasHelper.GetQueueUrl(innovator), ArasHelper.GetCryptoPassword(innovator));
			if (webService != null) {
				searchRequest.WebService = webService;
			}
			// A large row count is used so that every record comes back in one page instead of
			// being paged.
			searchRequest.Rows = 100000;
			searchRequest.Facet = false;
			searchRequest.SkipItemsWithoutType = false;
			// Highlighting is turned off and only the code field is requested, because nothing
			// else is read from these records.
			searchRequest.AddParameter("hl", "false");
			searchRequest.AddParameter("fl", "ai_d_i_code");
			Facet queueType = new Facet();
			queueType.SolrName = "ai_d_s_queue_type";
			queueType.AddValue("UserGroupRecord", 0, true);
			searchRequest.Fq.Add(queueType);
			Facet queueRecepient = new Facet();
			queueRecepient.SolrName = "ai_d_is_users";
			foreach (string identityId in identityIds) { queueRecepient.AddValue(identityId, 0, true); }
			searchRequest.Fq.Add(queueRecepient);
			searchRequest.Run();
			if (searchRequest.IsError()) {
				throw new InvalidOperationException(searchRequest.GetErrorMessage());
			}
			Item response = innovator.newItem();
			response.loadAML(Utils.ApplyXsltToXml(searchRequest.GetResponse(), Utils.GetResource(Assembly.GetExecutingAssembly(), "XSLT.RESPONSE.xslt")));
			Item responseRecords = response.getItemsByXPath("Relationships/Item[@type='ResultItem']");
			int resultCount = responseRecords.getItemCount();
			for (int i = 0; i < resultCount; ++i) {
				// A record adds a group only when it has exactly one "code" property; records with
				// none or several are skipped. Duplicate codes are not removed.
				Item codeProps = responseRecords.getItemByIndex(i).getItemsByXPath("Relationships/Item[@type='Property' and name='code']");
				if (codeProps.getItemCount() == 1) {
					result.Add(codeProps.getProperty("value", string.Empty));
				}
			}
			return result;
		}

		/// <summary>
		/// A user missing from the dictionary gets a new empty list. A known user gets the stored
		/// list itself, so changing the returned list changes the dictionary entry.
		/// </summary>
		public static List<string> GetUserGroups(Dictionary<string, List<string>> usersGroups, string userId) {
			Utils.ThrowIfNull(usersGroups, "usersGroups");
			Utils.ThrowIfNull(userId, "userId");

			List<string> userGroups;
			if (!usersGroups.TryGetValue(userId, out userGroups)) {
				userGroups = new List<string>();
			}

			return userGroups;
		}
		#endregion
		#region Logic
		/// <summary>
		/// Maps configured facet properties to search field names, either the pivot set or the
		/// plain set. The HashSet drops names that map to the same field.
		/// </summary>
		private static List<string> getFields(List<string> resultFacets, bool isPivotFields) {
			HashSet<string> result = new HashSet<string>();
			if (SearchHelper.Configuration?.Properties != null) {
				List<IndexedProperty> resultFields = null;
				if (isPivotFields) {
					resultFields = SearchHelper.Configuration.Properties.Where(
						property => property.IsFacet && !SearchHelper.IsESDefaultProperty(property) && SearchHelper.Configuration.PropertiesWithDifferentLabels.Contains(property.Name)
					).ToList();
				} else {
					resultFields = SearchHelper.Configuration.Properties.Where(
						property => property.IsFacet && (SearchHelper.IsESDefaultProperty(property) || !SearchHelper.Configuration.PropertiesWithDifferentLabels.Contains(property.Name))
					).ToList();
				}
				for (int i = 0; i < resultFields.Count(); ++i) {
					IndexedProperty property = resultFields[i];
					// Filtering uses the configured property name, before any swap to the
					// "_keyed_name" property below.
					if (resultFacets == null || resultFacets.Contains(property.Name)) {
						string propertyMappedName = property.Name;
						// Date facets are replaced by the derived year field name.
						if (DATETYPE_DATE.Equals(property.DataType)) {
							propertyMappedName = Utils.FormYearFieldName(propertyMappedName);
						} else {
							// For item properties, a configured "<name>_keyed_name" property is
							// used in their place when one exists, so the facet works on the keyed
							// name.
							if (string.Equals(property.DataType, DATETYPE_ITEM)) {
								IndexedProperty keyedNameProperty = SearchHelper.Configuration.Properties.Find(x => { return string.Equals(x.Name, property.Name + "_keyed_name"); });
								if (keyedNameProperty != null) {
									property = keyedNameProperty;
								}
							}
							// Names starting with "aes_" are used as they are; only other names go
							// through MapFieldName.
							if (!SearchHelper.IsESDefaultProperty(property)) {
								if (Utils.IsDuplicatedFieldNeeded(property.DataType, true, property.IsSearch)) {
									propertyMappedName = Utils.MapFieldName(property.Name, property.DataType);
								} else {
									propertyMappedName = Utils.MapFieldName(property.Name, property.DataType, property.IsSearch);
								}
							}
							// For multilingual strings in a language other than "en", the language
							// code is appended. For example, a mapped name "X" with LanguageCode
							// "de" becomes "X_de".
							if (SearchHelper.IsAnotherLanguageNeeded(property)) {
								propertyMappedName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", propertyMappedName, SearchHelper.Configuration.LanguageCode);
							}
						}
						result.Add(propertyMappedName);
					}
				}
			}
			return result.ToList();
		}

		/// <summary>
		/// Lists the mapped field names of every ml_string property, whether or not it is a facet,
		/// limited by resultFacets when that list is given.
		/// </summary>
		private static List<string> getFacetMissingFields(List<string> resultFacets) {
			HashSet<string> result = new HashSet<string>();
			if (SearchHelper.Configuration?.Properties != null) {
				List<IndexedProperty> resultFields = SearchHelper.Configuration.Properties.Where(property => string.Equals(DATETYPE_ML_STRING, property.DataType)).ToList();
				foreach (IndexedProperty property in resultFields) {
					string propertyMappedName = property.Name;
					if (resultFacets == null || resultFacets.Contains(property.Name)) {
						if (Utils.IsDuplicatedFieldNeeded(property.DataType, true, property.IsSearch)) {
							propertyMappedName = Utils.MapFieldName(property.Name, property.DataType);
						} else {
							propertyMappedName = Utils.MapFieldName(property.Name, property.DataType, property.IsSearch);
						}
						result.Add(propertyMappedName);
					}
				}
			}
			return result.ToList();
		}

		/// <summary>
		/// True for names with the "aes_" prefix in any letter case.
		/// </summary>
		public static bool IsESDefaultProperty(IndexedProperty property) {
			Utils.ThrowIfNull(property, "property");
			return property.Name.StartsWith("aes_", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True only for ml_string properties when the configured language code is not exactly
		/// "en". It throws if Configuration is null.
		/// </summary>
		public static bool IsAnotherLanguageNeeded(IndexedProperty property) {
			return string.Equals(property.DataType, DATETYPE_ML_STRING) && !string.Equals(SearchHelper.Configuration.LanguageCode, "en");
		}
		/// <summary>
		/// Starts from every configured indexed type and keeps only the types shared by every facet
		/// that lists IndexedTypes. For example, types Part, Document and File, with one facet
		/// listing Part and Document and another listing Document, leave just Document.
		/// </summary>
		private static void addDocTypeFacet(SearchServiceRequest searchItemsRequest) {
			List<string> rootTypes = SearchHelper.Configuration.IndexedTypes.Select(x => x.Name).ToList();
			foreach (Facet facet in SearchHelper.Facets) {
				if (facet.IndexedTypes.Any()) {
					rootTypes = rootTypes.Intersect(facet.IndexedTypes).ToList();
				}
			}
			// Facet counts for "aes_doc_type" are limited to the remaining types only when the
			// list has narrowed.
			if (rootTypes.Count < SearchHelper.Configuration.IndexedTypes.Count) {
				searchItemsRequest.FacetTerms.Add("aes_doc_type", rootTypes.ToArray());
			}
			// A caller's "aes_doc_type" facet keeps only its values that are among the remaining
			// types. If none match, every remaining type and every requested value gets a "-"
			// prefix, so [Document] with a request for [Part] becomes ["-Document", "-Part"].
			if (SearchHelper.Facets.Exists(x => string.Equals(x.SolrName, "aes_doc_type"))) {
				List<string> docTypeValues = SearchHelper.Facets.Find(x => string.Equals(x.SolrName, "aes_doc_type")).Values.Select(x => x.Value).ToList();
				List<string> validValues = rootTypes.Intersect(docTypeValues).ToList();
				rootTypes = validValues.Count == 0 ? rootTypes.Concat(docTypeValues).Select(x => "-" + x).ToList() : validValues;
			}
			// This filter is added on every search, even when no type was excluded.
			Facet facetAesDocType = new Facet();
			facetAesDocType.SolrName = "aes_doc_type";
			foreach (string rootType in rootTypes) {
				facetAesDocType.AddValue(rootType, 0, true);
			}
			searchItemsRequest.Fq.Add(facetAesDocType);
		}
		#endregion
		#region Field by template
		/// <summary>
		/// Returns the display pattern configured for a property of an indexed type. It returns an
		/// empty string when the configuration, the type or the property is not found.
		/// </summary>
		public static string GetResultItemPropertyPattern(string type, string propertyName) {
			Utils.ThrowIfNull(type, "type");
			Utils.ThrowIfNull(propertyName, "propertyName");
			if (SearchHelper.Configuration?.Properties != null) {
				IndexedProperty property = SearchHelper.Configuration.IndexedTypes.Find(x => string.Equals(x.Name, type))?.IndexedProperties.Find(x => string.Equals(x.Name, propertyName));
				if (property != null) {
					return property.Pattern;
				}
			}
			return string.Empty;
		}

		public static string GetResultItemPropertyValue(Item resultItm, string propertyName) {
			Utils.ThrowIfNull(resultItm, "resultItm");
			Utils.ThrowIfNull(propertyName, "propertyName");
			Item properties = resultItm.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "Relationships/Item[@type='Property' and name='{0}']", propertyName));
			string propertyValue = string.Empty;
			// A value is read only when exactly one Property with that name exists; otherwise the
			// result is empty.
			if (properties.getItemCount() == 1) {
				propertyValue = properties.getProperty("value", string.Empty);
				string propertyValueType = properties.getProperty("value_type", string.Empty);
				// Date values are converted from UTC to neutral form and then formatted in the
				// session's format with the pattern configured for the item's type. Without
				// exactly one "aes_doc_type" property, the raw value is returned.
				if (string.Equals(DATETYPE_DATE, propertyValueType)) {
					Item docType = resultItm.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "Relationships/Item[@type='Property' and name='{0}']", "aes_doc_type"));
					if (docType.getItemCount() == 1) {
						I18NSessionContext sessionContext = resultItm.getInnovator().getI18NSessionContext();
						string datePattern = GetResultItemPropertyPattern(docType.getProperty("value", string.Empty), propertyName);
						string utcProperty = sessionContext.ConvertUtcDateTimeToNeutral(propertyValue, string.Empty);
						propertyValue = sessionContext.ConvertFromNeutral(utcProperty, DATETYPE_DATE, datePattern);
					}
				}
			}
			return propertyValue;
		}

		/// <summary>
		/// Joins all highlight snippets of one property, each followed by a space. For example,
		/// snippets "a" and "b" give "a b ".
		/// </summary>
		public static string GetHighlightContentByProperty(Item resultItmHighlights, string propertyName) {
			Utils.ThrowIfNull(resultItmHighlights, "resultItmHighlights");
			Utils.ThrowIfNull(propertyName, "propertyName");
			string result = string.Empty;
			Item highlightedProperty = resultItmHighlights.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, "Relationships/Item[@type='Property' and name='{0}']", propertyName));
			if (highlightedProperty.getItemCount() == 1) {
				Item highlightedValues = highlightedProperty.getItemsByXPath("Relationships/Item[@type='Property']");
				int valuesCount = highlightedValues.getItemCount();
				for (int i = 0; i < valuesCount; ++i) {
					result += highlightedValues.getItemByIndex(i).getProperty("value", string.Empty) + " ";
				}
			}
			return result;
		}

		public static string BuildFieldByTemplate(Item resultItm, Item resultItmHighlights, string template, bool showHighlights = true) {
			Utils.ThrowIfNull(resultItm, "resultItm");
			Utils.ThrowIfNull(resultItmHighlights, "resultItmHighlights");
			Utils.ThrowIfNull(template, "template");
			// The capturing group makes Split keep the placeholders. For example, "Rev ${rev} of
			// ${name}" splits into "Rev ", "${rev}", " of " and "${name}", and each piece is then
			// either copied as text or resolved.
			Regex regex = new Regex(@"(\$\{[^}]+\})", RegexOptions.IgnoreCase);
			IEnumerable<string> templateParams = regex.Split(template).Where(s => !string.IsNullOrEmpty(s));
			string result = string.Empty;
			foreach (string parameter in templateParams) {
				if (!regex.IsMatch(parameter)) {
					result += parameter;
				} else {
					// Removes the leading "${" and the trailing "}" to get the property name.
					string parameterName = parameter.Substring(2, parameter.Length - 3);
					if (parameterName.StartsWith("xp-", StringComparison.OrdinalIgnoreCase)) {
						parameterName = parameterName.Replace("xp-", "xp___");
					}
					// "is_current" becomes a localized current or not-current message instead of
					// the stored value.
					if (string.Equals(parameterName, "is_current")) {
						string textKey = string.Equals(GetResultItemPropertyValue(resultItm, "is_current"), "true") ? "ES_ResultItemCurrent" : "ES_ResultItemNotCurrent";
						result += ArasHelper.GetMessage(resultItm.getInnovator(), textKey);
					} else {
						string parameterValue = string.Empty;
						// Highlighted text is preferred, and the stored value is used when no
						// highlight exists or highlights are turned off.
						if (showHighlights) {
							parameterValue = GetHighlightContentByProperty(resultItmHighlights, parameterName);
						}
						if (string.IsNullOrEmpty(parameterValue)) {
							parameterValue = GetResultItemPropertyValue(resultItm, parameterName);
						}
						result += parameterValue;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A non-empty template decides the title. Otherwise the highlighted keyed name is used,
		/// then the stored keyed name. When the stored keyed name is used for a File item with a
		/// filename highlight, its leading filename part is replaced. For example, keyed name
		/// "a.txt v1" with filename "a.txt" becomes the trimmed highlight followed by " v1".
		/// </summary>
		public static string GetTitleFieldValue(Item resultItm, Item resultItmHighlights, string template) {
			Utils.ThrowIfNull(resultItm, "resultItm");
			Utils.ThrowIfNull(resultItmHighlights, "resultItmHighlights");
			Utils.ThrowIfNull(template, "template");
			if (!string.IsNullOrEmpty(template)) {
				return SearchHelper.BuildFieldByTemplate(resultItm, resultItmHighlights, template);
			}
			string title = GetHighlightContentByProperty(resultItmHighlights, "keyed_name");
			if (string.IsNullOrEmpty(title)) {
				title = GetResultItemPropertyValue(resultItm, "keyed_name");
				string filenameHighlight = GetHighlightContentByProperty(resultItmHighlights, "filename_short");
				if (string.Equals(GetResultItemPropertyValue(resultItm, "aes_doc_type"), "File") && !string.IsNullOrEmpty(filenameHighlight)) {
					string filename = GetResultItemPropertyValue(resultItm, "filename_short");
					if (title.Length > filename.Length) {
						title = filenameHighlight.Trim() + title.Substring(filename.Length);
					}
				}
			}
			return title;
		}

		/// <summary>
		/// File items get no additional info; all other items use the template.
		/// </summary>
		public static string GetAdditionalInfoFieldValue(Item resultItm, Item resultItmHighlights, string template) {
			Utils.ThrowIfNull(resultItm, "resultItm");
			Utils.ThrowIfNull(resultItmHighlights, "resultItmHighlights");
			Utils.ThrowIfNull(template, "template");
			if (!string.Equals(GetResultItemPropertyValue(resultItm, "aes_doc_type"), "File")) {
				return SearchHelper.BuildFieldByTemplate(resultItm, resultItmHighlights, template);
			}
			return string.Empty;
		}

		/// <summary>
		/// Highlights appear in the subtitle only for items whose "aes_root" value is "true".
		/// </summary>
		public static string GetSubtitleFieldValue(Item resultItm, Item resultItmHighlights, string template) {
			Utils.ThrowIfNull(resultItm, "resultItm");
			Utils.ThrowIfNull(resultItmHighlights, "resultItmHighlights");
			Utils.ThrowIfNull(template, "template");
			bool showHighlights = string.Equals(GetResultItemPropertyValue(resultItm, "aes_root"), "true");
			return SearchHelper.BuildFieldByTemplate(resultItm, resultItmHighlights, template, showHighlights);
		}
		#endregion
	}
}
