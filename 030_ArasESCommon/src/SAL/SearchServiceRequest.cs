using System;
using System.Collections.Generic;
using System.Globalization;
using Aras.ES.Common.VO;

namespace Aras.ES.Common.SAL
{
  /// <summary>
  /// A search of a core: query text, paging, filter facets and the fields to count facets on.
  /// </summary>
  public class SearchServiceRequest : ServiceRequest
  {
    public SearchServiceRequest(Uri url, string cryptoPassword)
      : base(url, cryptoPassword)
    {
      Rows = 10;
      Facet = true;
      SkipItemsWithoutType = true;
      Fq = new List<Facet>();
      Fields = new List<string>();
      PivotFields = new List<string>();
      FacetMissingFields = new List<string>();
      FacetTerms = new Dictionary<string, string[]>();
    }

    public string Q { get; set; }

    /// <summary>
    /// The text whose terms are highlighted in the results.
    /// </summary>
    public string Hl { get; set; }

    public int Start { get; set; }

    public int Rows { get; set; }

    /// <summary>
    /// Whether facet counts are asked for.
    /// </summary>
    public bool Facet { get; set; }

    public int MaxAnalyzedChars { get; set; }

    /// <summary>
    /// Whether results that have no item type (aes_doc_type) are left out.
    /// </summary>
    public bool SkipItemsWithoutType { get; set; }

    public IList<Facet> Fq { get; private set; }

    public IList<string> Fields { get; private set; }

    public IList<string> PivotFields { get; private set; }

    /// <summary>
    /// Fields whose facet also counts the results that have no value.
    /// </summary>
    public IList<string> FacetMissingFields { get; private set; }

    /// <summary>
    /// Facet fields whose counts are limited to the given terms.
    /// </summary>
    public IDictionary<string, string[]> FacetTerms { get; private set; }

    protected override string Handler
    {
      get { return "select"; }
    }

    protected override void AddParameters(IList<KeyValuePair<string, string>> parameters)
    {
      parameters.Add(Parameter("q", string.IsNullOrEmpty(Q) ? "*" : Q));
      parameters.Add(Parameter("start", Start.ToString(CultureInfo.InvariantCulture)));
      parameters.Add(Parameter("rows", Rows.ToString(CultureInfo.InvariantCulture)));
      if (!string.IsNullOrEmpty(Hl))
      {
        parameters.Add(Parameter("hl", "true"));
        parameters.Add(Parameter("hl.q", Hl));
        if (MaxAnalyzedChars > 0)
        {
          parameters.Add(Parameter("hl.maxAnalyzedChars", MaxAnalyzedChars.ToString(CultureInfo.InvariantCulture)));
        }
      }
      foreach (Facet facet in Fq)
      {
        string filter = facet.ToFilterQuery();
        if (filter != null)
        {
          parameters.Add(Parameter("fq", filter));
        }
      }
      if (SkipItemsWithoutType)
      {
        parameters.Add(Parameter("fq", "aes_doc_type:[* TO *]"));
      }
      parameters.Add(Parameter("facet", Facet ? "true" : "false"));
      if (!Facet)
      {
        return;
      }
      foreach (string field in Fields)
      {
        parameters.Add(Parameter("facet.field", field));
      }
      foreach (string field in PivotFields)
      {
        parameters.Add(Parameter("facet.pivot", field));
      }
      foreach (string field in FacetMissingFields)
      {
        parameters.Add(Parameter("f." + field + ".facet.missing", "true"));
      }
      // A facet of the request that shows a limited number of values limits its counts too.
      foreach (Facet facet in Fq)
      {
        if (facet.MaxCount >= 0)
        {
          parameters.Add(Parameter("f." + facet.SolrName + ".facet.limit", facet.MaxCount.ToString(CultureInfo.InvariantCulture)));
        }
      }
      foreach (KeyValuePair<string, string[]> terms in FacetTerms)
      {
        parameters.Add(Parameter("f." + terms.Key + ".facet.terms", string.Join(",", terms.Value)));
      }
    }

    private static KeyValuePair<string, string> Parameter(string name, string value)
    {
      return new KeyValuePair<string, string>(name, value);
    }
  }
}
