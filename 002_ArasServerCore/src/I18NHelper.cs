/*
 * Builds column names for multilingual properties by appending a language suffix to the base
 * property name. The suffix comes either from the session's i18n context or from the cached
 * language list. GetMlPropNm4SqlQuery combines the session-language and default-language columns
 * into one SQL expression. The translations-list methods delegate to
 * PropertyTranslationsListCreator and pass this helper along.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Globalization;

namespace Aras.Server.Core
{
  internal class I18NHelper : II18NHelper
  {
    private readonly ICacheI18NHelper _cacheI18NHelper;
    private readonly IDatabase _database;

    public I18NHelper(ICacheI18NHelper cacheI18NHelper, IDatabase database)
    {
      _cacheI18NHelper = cacheI18NHelper;
      _database = database;
    }

    /// <summary>
    /// With no session context the bare property name is returned, so the column gets no suffix.
    /// </summary>
    public static string GetRealColumnNm(string mlPropNm, ISessionI18nContext sessionI18NContext)
    {
      if (sessionI18NContext != null)
      {
        return mlPropNm + sessionI18NContext.GetLanguageSuffix();
      }
      return mlPropNm;
    }

    /// <summary>
    /// Scans the cached languages for an exact, case-sensitive code match; an unknown code yields
    /// an empty string rather than the bare name.
    /// </summary>
    public string GetRealColumnNmByLangCode(string mlPropNm, string langCode)
    {
      foreach (var item in _cacheI18NHelper.GetLanguagesList())
      {
        if (string.Equals(item.Code, langCode, System.StringComparison.Ordinal))
        {
          return mlPropNm + item.Suffix;
        }
      }
      return string.Empty;
    }

    public static string GetDefaultColumnNm(string mlPropNm, ISessionI18nContext sessionI18NContext)
    {
      if (sessionI18NContext != null)
      {
        return mlPropNm + sessionI18NContext.GetDefaultLanguageSuffix();
      }
      return mlPropNm;
    }

    public string GetMlPropNm4SqlQuery(string propNm, ISessionI18nContext sessionI18NContext)
    {
      string realPropNm = GetRealColumnNm(propNm, sessionI18NContext);
      // The context must not be null here, because unlike in GetRealColumnNm the default language
      // code is read from it directly.
      string defaultPropNm = GetRealColumnNmByLangCode(propNm, sessionI18NContext.GetDefaultLanguageCode());
      // Produces text such as X(name_fr, name_en), where X is whatever sqlNull() returns, followed
      // by the session-language column and then the default-language column.
      return string.Format(CultureInfo.InvariantCulture, "{0}({1}, {2})",
        _database.InnDatabase.sqlNull(), realPropNm, defaultPropNm); // didn't add tablename parameter here because it was not always used
    }

    public PropertyTranslationsList GetTranslationsList4Property(string mlPropName, string sourceItemTypeId)
    {
      return GetTranslationsList4Property(mlPropName, sourceItemTypeId, true);
    }

    public PropertyTranslationsList GetTranslationsList4Property(string mlPropName, string sourceItemTypeId, bool setDefaultValues)
    {
      return PropertyTranslationsListCreator.Create(mlPropName, sourceItemTypeId, setDefaultValues, _cacheI18NHelper, _database, this);
    }

    public static void HandleUnchangebleProps(InnovatorDBCommandParameterCollection cmdParams)
    {
      string[] arrExcludedParams = { "@is_keyed", "@is_required", "@is_indexed" };
      string[] arrExcludedParams2 = { "@keyed_name_order", "@order_by", "@pattern" };

      for (int i = 0; i < arrExcludedParams.Length; i++)
      {
        string paramName = arrExcludedParams[i];
        if (cmdParams[paramName] != null)
        {
          cmdParams[paramName].Value = "0";
          continue;
        }

        cmdParams.Add(paramName, InnovatorDataType.boolean_, "0");
      }

      for (int i = 0; i < arrExcludedParams2.Length; i++)
      {
        string paramName = arrExcludedParams2[i];
        InnovatorDataType dataType = string.Equals(paramName, "@pattern", System.StringComparison.Ordinal)
          ? InnovatorDataType.string_ : InnovatorDataType.integer_;
        if (cmdParams[paramName] != null)
        {
          cmdParams[paramName].Value = System.DBNull.Value;
          continue;
        }

        cmdParams.Add(paramName, dataType, System.DBNull.Value);
      }
    }
  }
}
