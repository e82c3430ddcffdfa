/*
 * Handles multilingual string properties, whose values are stored in per-language columns.
 * Filtering and selecting read the session's current-language column. When that column differs
 * from the default-language one, the database's null-replacement function falls back to the
 * default column. Selection also adds a "<alias>$lang_code" column reporting which language each
 * value came from, using two shared parameters that are added to the command once.
 */
using System;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class MultiLingualStringPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
  {
    private readonly ISessionI18nProvider _sessionI18NProvider;

    internal MultiLingualStringPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo, ISessionI18nProvider sessionI18NProvider) : base(propertyInfo)
    {
      _sessionI18NProvider = sessionI18NProvider;
    }

    internal override string GetPropertyName(IInnovatorDatabase innovatorDatabase, string tableName, string condition, string languageCode, InnovatorDBCommandParameterCollection dbCmdParams)
    {
      // The language code argument is not used; the column is the property name plus the session's
      // language suffix.
      string name = this.PropertyInfo.Name + _sessionI18NProvider.GetSessionI18nContext().GetLanguageSuffix();
      return innovatorDatabase.QuoteName(tableName) + "." + innovatorDatabase.QuoteName(name);
    }

    protected internal override string FormSqlClause(IInnovatorDatabase innovatorDatabase, string tableName, string condition, string langCode, InnovatorDBCommandParameterCollection dbCmdParams, string sqlClause, string dbCmdParamName)
    {
       ISessionI18nContext sessionContext = _sessionI18NProvider.GetSessionI18nContext();
       var currentColumName = I18NHelperStatic.GetRealColumnNm(this.PropertyInfo.Name, sessionContext);
       var defaultColumname = I18NHelperStatic.GetDefaultColumnNm(this.PropertyInfo.Name, sessionContext);
       // When the current and default columns are the same, or an explicit language code is given,
       // no fallback is needed and the base clause applies.
       if (currentColumName.Equals(defaultColumname, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(langCode))
       {
        return base.FormSqlClause(innovatorDatabase, tableName, condition, langCode, dbCmdParams, sqlClause, dbCmdParamName);
      }

      // sqlClause is a format string that receives the fallback expression, the operator for the
      // condition and the parameter name as arguments 0, 1 and 2.
      var columnName = innovatorDatabase.sqlNull() + "(" + tableName + "." + currentColumName + "," + tableName + "." + defaultColumname + ")";
      string sign = GetSignByCondition(condition);

      return string.Format(CultureInfo.InvariantCulture, sqlClause, columnName, sign, dbCmdParamName);
    }

    protected internal override void PopulateQueryDataInfo(string tableName, string columnAlias, QueryDataInfo queryDataInfo, bool ignorePermissions, SelectedColumnInfo selectedColumnInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IErrorLookup errorLookup, IPermissions permissions)
    {
      string foreignTableAlias = db.InnDatabase.QuoteName(GetForeignTableAlias(tableName));
      ISessionI18nContext sessionContext = _sessionI18NProvider.GetSessionI18nContext();
      var currentColumname = I18NHelperStatic.GetRealColumnNm(this.PropertyInfo.Name, sessionContext);
      var defaultColumname = I18NHelperStatic.GetDefaultColumnNm(this.PropertyInfo.Name, sessionContext);
      // Selects the current-language value under the plain column alias, falling back to the
      // default column where it is null.
      queryDataInfo.SelectList.Add(db.InnDatabase.sqlNull() + "(" + foreignTableAlias + "." + db.InnDatabase.QuoteName(currentColumname) + "," + foreignTableAlias + "." + db.InnDatabase.QuoteName(defaultColumname) + ") " + db.InnDatabase.QuoteName(columnAlias));

      string currentLanguageCode = sessionContext.GetLanguageCode();
      string defaultLanguageCode = sessionContext.GetDefaultLanguageCode();
      string lang_code;

      // With one language, every value has the current code, which is bound as a parameter;
      // otherwise CASE reports the default code wherever the current column is null.
      if (String.Equals(defaultLanguageCode, currentLanguageCode, StringComparison.Ordinal))
      {
        lang_code = queryDataInfo.DbCommandParameters.AddUnique("lang_code", InnovatorDataType.string_, currentLanguageCode);
      }
      else
      {
        lang_code = "(CASE WHEN " + foreignTableAlias + "." + db.InnDatabase.QuoteName(currentColumname) + " IS NULL THEN @$dflt_lс ELSE @$crnt_lс END)";
      }
      lang_code = lang_code + " " + db.InnDatabase.QuoteName(columnAlias + "$lang_code");

      queryDataInfo.SelectList.Add(lang_code);

      // The code parameters are shared by every multilingual column in the query, so each is added
      // only if not yet present.
      if (queryDataInfo.DbCommandParameters["@$dflt_lс"] == null)
      {
        queryDataInfo.DbCommandParameters.Add("@$dflt_lс", InnovatorDataType.string_, defaultLanguageCode);
      }
      if (queryDataInfo.DbCommandParameters["@$crnt_lс"] == null)
      {
        queryDataInfo.DbCommandParameters.Add("@$crnt_lс", InnovatorDataType.string_, currentLanguageCode);
      }
    }
  }
}
