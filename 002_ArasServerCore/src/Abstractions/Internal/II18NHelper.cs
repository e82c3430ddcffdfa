/*
 * Maps a property name and language code to a real column name, builds the name used in SQL from a
 * session context, and returns a property's translation list.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface II18NHelper
    {
        string GetRealColumnNmByLangCode(string mlPropNm, string langCode);
        string GetMlPropNm4SqlQuery(string propNm, ISessionI18nContext sessionI18NContext);
        PropertyTranslationsList GetTranslationsList4Property(string mlPropName, string sourceItemTypeId, bool setDefaultValues);
        PropertyTranslationsList GetTranslationsList4Property(string mlPropName, string sourceItemTypeId);
    }
}
