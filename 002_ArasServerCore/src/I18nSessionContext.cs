/*
 * Works out the language, locale and time zone settings for one session, using the request headers
 * and the cached lists of languages and locales. The constructor starts from the configured
 * default locale and the language flagged as default. It then takes the first requested locale
 * that is a valid culture and maps to a known language. The client time zone is read once from a
 * header and kept; the offset from the corporate zone to that client zone is worked out on first
 * request and cached in a field. The XML helper moves a multilingual property node into an i18n
 * node tagged with the session's language code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.I18NUtils;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Primitives;

namespace Aras.Server.Core
{
    /// <summary>
    /// Holds settings resolved at construction; only the offset field changes afterwards.
    /// </summary>
    [Serializable]
    internal class I18nSessionContext : ISessionI18nContext
    {
        /// <summary>
        /// Common Time Zone defined by server env settings
        /// Client Time Zone defined by client request service
        /// </summary>

        internal const string CorporateTimeZone = "CorporateTimeZone";
        /// <summary>
        /// Marker value stored when the client sent no time zone or an unknown one, and also
        /// compared against the provider's answer.
        /// </summary>
        internal const string UndefinedTimezoneName = "UNDEFINED_TIMEZONE_NAME";

        private readonly string _fLocale;
        private readonly string _fLanguageCode;
        private readonly string _fLanguageSuffix;
        private readonly string _fTimeZoneFromClientRequest;
        private readonly ICorporateTimeZoneProvider _corporateTimeZoneProvider;

        /// <summary>
        /// Stays "en" and empty when no cached language is flagged IsDefault.
        /// </summary>
        private readonly string _fDefaultLanguageCode = "en";
        private readonly string _fDefaultLanguageSuffix = string.Empty;

        // By default, Corporate Time Zone is quaranteed to be undefined since it's set after login
        private int _fCorporateToLocalOffset = -1;

        public string GetLocale()
        {
            return _fLocale;
        }
        public string GetLanguageCode()
        {
            return _fLanguageCode;
        }

        public string GetLanguageSuffix()
        {
            return _fLanguageSuffix;
        }

        public string GetDefaultLanguageCode()
        {
            return _fDefaultLanguageCode;
        }

        public string GetDefaultLanguageSuffix()
        {
            return _fDefaultLanguageSuffix;
        }

        // Client request-provided format to execute on database server
        public string GetTimeZone()
        {
            // Passes the client zone to the provider and turns the marker answer into null, so
            // callers see null instead of the marker text.
            var corporateTimeZone = _corporateTimeZoneProvider.GetCorporateTimeZone(_fTimeZoneFromClientRequest);
            return string.Equals(corporateTimeZone, UndefinedTimezoneName, StringComparison.Ordinal) ? null : corporateTimeZone;
        }

        public I18nSessionContext(IInnovatorContext innovatorContext, ICacheI18NHelper cacheI18NHelper, IInnovatorVariables innovatorVariables, ICorporateTimeZoneProvider corporateTimeZoneProvider)
        {
            // The variable's value is the locale used when no requested locale resolves to a known
            // language.
            _fLocale = innovatorVariables.GetVariableValue("DefaultLocale", System.Globalization.CultureInfo.InvariantCulture.Name);
            var AllLanguages = cacheI18NHelper.GetLanguagesList();

            // The loop does not stop at the first match, so if several languages are flagged
            // default the last one wins.
            foreach (var languageInfo in AllLanguages)
            {
                if (languageInfo.IsDefault)
                {
                    _fDefaultLanguageSuffix = languageInfo.Suffix;
                    _fDefaultLanguageCode = languageInfo.Code;
                }
            }

            _fLanguageCode = _fDefaultLanguageCode;
            _fLanguageSuffix = _fDefaultLanguageSuffix;
           
            _corporateTimeZoneProvider = corporateTimeZoneProvider;

            _fTimeZoneFromClientRequest = GetTimeZoneFromRequestName(innovatorContext);

            var allLocales = cacheI18NHelper.GetLocalesList();
            // Candidates come in header order, LOCALE values before Accept-Language values, and
            // the first one that resolves ends the loop.
            foreach (var localeCode in GetLocales(innovatorContext))
            {
                System.Globalization.CultureInfo currentLocale = null;

                try
                {
                    currentLocale = System.Globalization.CultureInfo.CreateSpecificCulture(localeCode);
                }
                catch (ArgumentException)
                {
                    /*
                     * ArgumentException gets thrown if the locale isn't supported
                     * we can safely ignore it
                     */
                }

                // An unsupported code leaves currentLocale null and is skipped.
                if (currentLocale != null)
                {
                    //trying to find appropriate langInfo
                    LanguagesList.LanguageInfo langInfo = null;
                    // A locale entry matching the raw code is preferred; otherwise an entry matching
                    // the normalized culture name is used. For example, "en-us" may come
                    // back from CreateSpecificCulture as "en-US".
                    var localeInfo = allLocales.FirstOrDefault(locInfo => string.Equals(locInfo.Code, localeCode, StringComparison.OrdinalIgnoreCase))
                        ?? allLocales.FirstOrDefault(locInfo => string.Equals(locInfo.Code, currentLocale.Name, StringComparison.OrdinalIgnoreCase));
                    // A locale entry links to a language through its Language field, which is
                    // matched against the language Id.
                    if (localeInfo != null)
                        langInfo = AllLanguages.SingleOrDefault(langInf => string.Equals(langInf.Id, localeInfo.Language, StringComparison.Ordinal));
                    // Fallback matches the first two characters against language codes, e.g.
                    // "ru-RU" gives "ru"; SingleOrDefault throws if two languages share that code.
                    if (langInfo == null && localeCode.Length >= 2)
                    {
                        var langCode = localeCode.Substring(0, 2);
                        langInfo = AllLanguages.SingleOrDefault(langInf => string.Equals(langInf.Code, langCode, StringComparison.Ordinal));
                    }
                    
                    if (langInfo != null)
                    {
                        // Stores the normalized culture name rather than the raw header text.
                        _fLocale = currentLocale.Name;
                        _fLanguageCode = langInfo.Code;
                        _fLanguageSuffix = langInfo.Suffix ?? string.Empty;
                        break;
                    }
                }
            }
        }

        public void MoveMLPropNdToRequiredTranslationPropNd(XmlElement itm, string mlPropNm, PropertiesList itProps)
        {
            // The property name is evaluated as an XPath relative to the item element.
            var curProp = (XmlElement)itm.SelectSingleNode(mlPropNm);
            if (curProp == null) return;

            foreach (var property in itProps)
            {
                // Acts only on the list entry for this multilingual property whose column name
                // matches the one resolved for this session's language.
                if (string.Equals(property.MlPropName, mlPropNm, StringComparison.Ordinal)
                    && string.Equals(property.Name, I18NHelperStatic.GetRealColumnNm(mlPropNm, this), StringComparison.Ordinal))
                {
                    var translatedProp = (XmlElement)itm.SelectSingleNode(property.Xpath);
                    if (translatedProp == null)
                    {
                        // When no translated node exists, a new one is created in the i18n
                        // namespace with an empty xml:lang attribute.
                        translatedProp = (XmlElement)itm.AppendChild(itm.OwnerDocument.CreateElement("i18n", mlPropNm, "http://www.aras.com/I18N"));
                        var langAttr = translatedProp.OwnerDocument.CreateAttribute("xml:lang", "http://www.w3.org/XML/1998/namespace");
                        translatedProp.SetAttributeNode(langAttr);
                    }

                    // Copies every attribute from the source node, and then overwrites xml:lang so
                    // it always carries the session language.
                    foreach (XmlAttribute attr in curProp.Attributes)
                        translatedProp.SetAttribute(attr.Name, attr.Value);
                    translatedProp.SetAttribute("xml:lang", GetLanguageCode());

                    translatedProp.InnerXml = curProp.InnerXml;
                    // The source node is removed, so the value survives only in the translated
                    // node.
                    curProp.ParentNode.RemoveChild(curProp);
                }
            }
        }

        /// <summary>
        /// Computed on first call and cached; the -1 field value means not yet computed.
        /// </summary>
        public int GetCorporateToLocalOffset()
        {
            if (_fCorporateToLocalOffset == -1)
            {
                var corporateTimeZone = _corporateTimeZoneProvider.GetCorporateTimeZone();
                // Either zone being the marker yields an offset of 0 rather than an error.
                if (!string.Equals(corporateTimeZone, UndefinedTimezoneName, StringComparison.Ordinal) && !string.Equals(_fTimeZoneFromClientRequest, UndefinedTimezoneName, StringComparison.Ordinal))
                {
                    // Uses the current UTC instant, so the cached value reflects the offsets in
                    // force at the first call.
                    _fCorporateToLocalOffset = DateTimeConverter.OffsetBetweenTimeZones(corporateTimeZone, _fTimeZoneFromClientRequest, DateTime.UtcNow);
                }
                else
                {
                    _fCorporateToLocalOffset = 0;
                }
            }
            return _fCorporateToLocalOffset;
        }

        private static string GetTimeZoneFromRequestName(IInnovatorContext innovatorContext)
        {
            // A missing header converts to null; a name that DateTimeConverter does not recognise
            // also falls back to the marker.
            string clientTimeZoneName = innovatorContext.Request.Headers["TIMEZONE_NAME"];

            return clientTimeZoneName != null && DateTimeConverter.HasTimeZone(clientTimeZoneName)
                ? clientTimeZoneName
                : UndefinedTimezoneName;
        }

        internal static IEnumerable<string> GetLocales(IInnovatorContext innovatorContext)
        {
            // locales formats are RFC 1766 compliant (language-code + "-" + country/region-code|cultureName)
            // eg: en-us, en-gb, es-do, ru
            StringValues clientLocaleSettings = innovatorContext.Request.Headers["LOCALE"];
            StringValues locales = innovatorContext.Request.Headers.AcceptLanguage;
            // Union drops duplicate header values; each value is split on commas, and parameters
            // after ';' are cut, e.g. "en-GB;q=0.8" becomes "en-GB".
            return clientLocaleSettings
                .Union(locales)
                .SelectMany(v => v.Split(',', StringSplitOptions.None))
                .Select(v => v.Split(';', StringSplitOptions.None)[0]);
        }
    }
}
