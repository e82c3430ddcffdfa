/*
 * Declares multilingual property helpers: column-name lookups by language code or for SQL, and
 * translation lists built with or without setDefaultValues.
 */
namespace Aras.Server.Core
{
    internal interface II18NHelper
    {
        string GetRealColumnNmByLangCode(string mlPropNm, string langCode);
        string GetMlPropNm4SqlQuery(string propNm);
        PropertyTranslationsList GetTranslationsList4Property(string mlPropName, string sourceItemTypeId, bool setDefaultValues);
        PropertyTranslationsList GetTranslationsList4Property(string mlPropName, string sourceItemTypeId);
    }
}
