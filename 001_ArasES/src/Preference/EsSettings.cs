/*
 * Holds two ES_Settings values parsed once in the constructor and exposed read-only.
 * max_analyzed_chars must parse as a non-negative integer, otherwise construction throws
 * InvalidOperationException. Equality compares both values.
 */
using System;
using Aras.ES.Common;
using Aras.IOM;

namespace Aras.ES.Preference
{
  using Utils = Aras.ES.Common.Utils;
  internal class EsSettings
  {
    private const string ES_SETTINGS_ERROR = "Enterprise Search Settings are invalid!";
    private int maxAnalyzedChars;
    private string emptyFilterValueLabel;

    public int MaxAnalyzedChars
    {
      get
      {
        return maxAnalyzedChars;
      }
    }

    public string EmptyFilterValueLabel
    {
      get
      {
        return emptyFilterValueLabel;
      }
    }

    public EsSettings(Item esSettingsItem)
    {
      Utils.ThrowIfNull(esSettingsItem, "esSettingsItem");

      // A missing property also fails TryParse; for example "-1" is rejected and "0" is accepted.
      if (!Int32.TryParse(esSettingsItem.getProperty("max_analyzed_chars"), out maxAnalyzedChars) || maxAnalyzedChars < 0)
      {
        throw new InvalidOperationException(ES_SETTINGS_ERROR);
      }

      // A missing label becomes an empty string.
      emptyFilterValueLabel = esSettingsItem.getProperty("empty_filter_value_label", string.Empty);
    }

    public override bool Equals(object obj)
    {
      var other = obj as EsSettings;
      // The static string.Equals compares the labels ordinally and treats two nulls as equal.
      return (other != null) && maxAnalyzedChars.Equals(other.maxAnalyzedChars) &&
             string.Equals(EmptyFilterValueLabel, other.emptyFilterValueLabel);
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }
}
