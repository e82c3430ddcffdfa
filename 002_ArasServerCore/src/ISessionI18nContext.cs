/*
 * Exposes a session's default and current language code and suffix, locale, time zone and
 * corporate-to-local offset, plus moving an item property node.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ISessionI18nContext
    {
        string GetDefaultLanguageCode();
        string GetDefaultLanguageSuffix();
        string GetLanguageCode();
        string GetLanguageSuffix();
        string GetLocale();
        int GetCorporateToLocalOffset();
        string GetTimeZone();
        void MoveMLPropNdToRequiredTranslationPropNd(XmlElement itm, string mlPropNm, PropertiesList itProps);
    }
}
