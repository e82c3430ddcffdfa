/*
 * Static helpers that build the names of multilingual columns from session language suffixes, and
 * that force fixed values onto a parameter collection. Called with a null context, the name
 * helpers return the base name unchanged. HandleUnchangebleProps either overwrites each listed
 * parameter or adds it, so the collection always ends up holding them.
 */
using System;

namespace Aras.Server.Core
{
  internal class I18NHelperStatic
  {
    /// <summary>
    /// Appends the session's language suffix to the multilingual property name.
    /// </summary>
    public static string GetRealColumnNm(string mlPropNm, ISessionI18nContext sessionI18NContext)
    {
      // An ml_prop column
      if (sessionI18NContext != null)
        return mlPropNm + sessionI18NContext.GetLanguageSuffix();
      else
        return mlPropNm;
    }

    /// <summary>
    /// Same as GetRealColumnNm, but appends the default language's suffix instead of the session
    /// language's.
    /// </summary>
    public static string GetDefaultColumnNm(string mlPropNm, ISessionI18nContext sessionI18NContext)
    {
      // An ml_prop column
      if (sessionI18NContext != null)
        return mlPropNm + sessionI18NContext.GetDefaultLanguageSuffix();
      else
        return mlPropNm;
    }

    public static void HandleUnchangebleProps(InnovatorDBCommandParameterCollection cmdParams, bool isSortDirectionPropertyExists = true)
    {
      string[] boolParams = { "@is_keyed", "@is_required", "@is_indexed" };
      string[] intParams = { "@keyed_name_order", "@order_by", "@pattern" };

      for (int i = 0; i < boolParams.Length; i++)
      {
        string boolParam = boolParams[i];

        // The indexer returns null for a name that is not in the collection, which decides between
        // overwriting and adding.
        if (cmdParams[boolParam] != null)
          cmdParams[boolParam].Value = "0";
        else
          cmdParams.Add(boolParam, InnovatorDataType.boolean_, "0");
      }

      for (int i = 0; i < intParams.Length; i++)
      {
        string intParam = intParams[i];
        
        // @pattern is added with the string type; the other two get the integer type.
        InnovatorDataType dataType = string.Equals(intParam, "@pattern", StringComparison.Ordinal) ? InnovatorDataType.string_ : InnovatorDataType.integer_;

        if (cmdParams[intParam] != null)
          cmdParams[intParam].Value = DBNull.Value;
        else
          cmdParams.Add(intParam, dataType, DBNull.Value);

        // @sort_direction is handled with @order_by, so it is cleared exactly once per call.
        if (string.Equals(intParam, "@order_by", StringComparison.Ordinal))
        {
          if (cmdParams["@sort_direction"] != null)
          {
            cmdParams["@sort_direction"].Value = DBNull.Value;
          }
          else if(isSortDirectionPropertyExists) // old db schema does not have the property
          {
            cmdParams.Add("@sort_direction", InnovatorDataType.string_, DBNull.Value);
          }
        }
      }
    }
  }
}
