using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aras.ES.Common.VO
{
  /// <summary>
  /// A facet of a search: an index field with values. Its selected values make a filter query; a
  /// value with a leading "-" excludes that value.
  /// </summary>
  public class Facet
  {
    public Facet()
    {
      IndexedTypes = new List<string>();
      Values = new List<FacetValue>();
      MaxCount = -1;
    }

    public string Name { get; set; }

    public string SolrName { get; set; }

    /// <summary>
    /// The item types the facet belongs to; empty when it belongs to all.
    /// </summary>
    public List<string> IndexedTypes { get; private set; }

    /// <summary>
    /// How many values the facet shows; -1 for all.
    /// </summary>
    public int MaxCount { get; set; }

    public List<FacetValue> Values { get; private set; }

    public void AddValue(string value, int count, bool isSelected)
    {
      Values.Add(new FacetValue(value, count, isSelected));
    }

    /// <summary>
    /// The filter query of the selected values, e.g. aes_doc_type:("Part" OR "Document"), or
    /// null when none is selected.
    /// </summary>
    public string ToFilterQuery()
    {
      List<string> selected = Values.Where(x => x.IsSelected).Select(x => x.Value ?? string.Empty).ToList();
      if (selected.Count == 0)
      {
        return null;
      }
      IEnumerable<string> terms = selected.Select(x => x.StartsWith("-")
        ? "-" + Quote(x.Substring(1))
        : Quote(x));
      return string.Format(CultureInfo.InvariantCulture, "{0}:({1})", SolrName, string.Join(" OR ", terms));
    }

    private static string Quote(string value)
    {
      return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
  }
}
