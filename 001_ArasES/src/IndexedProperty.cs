/*
 * Describes one property of an indexed type: its name, label, data type, search, facet and UI
 * flags, and a display pattern.
 */
using System;
using System.Globalization;

namespace Aras.ES
{
  internal class IndexedProperty
  {
    private string pattern;
    public IndexedProperty()
    {
    }

    public string Name { get; set; }
    public string Label { get; set; }
    public string DataType { get; set; }
    public bool IsSearch { get; set; }
    public bool IsFacet { get; set; }
    public bool IsUI { get; set; }
    public string Pattern {
      get {
        var p = pattern;
        // Only the exact, case-sensitive data type "date" falls back to "short_date" when no
        // pattern is set, and the stored value stays unchanged.
        if (String.Equals("date", DataType)) {
          p = String.IsNullOrEmpty(p) ? "short_date" : p;
        }
        return p;
      }
      set {
        pattern = value;
      }
    }

    public override string ToString()
    {
      return string.Format(CultureInfo.InvariantCulture, "{0} {1}", Name, Label);
    }
  }
}
