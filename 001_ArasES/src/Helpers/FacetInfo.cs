/*
 * Holds one facet's display data: name, Solr field name, label, counts per facet value and the
 * item types it is indexed for. Both collections start empty in the constructor and are filled by
 * callers through the returned references.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Aras.IOM;

namespace Aras.ES.Helpers
{
  public class FacetInfo
  {
    public string Name { get; private set; }
    public string SolrName { get; private set; } // Solr Name for the Name
    public string Label { get; private set; }
    public Dictionary<string, int> FacetValuesData { get; private set; } // Name of facet value, count
    public Collection<Item> FacetIndexedTypeItems { get; private set; }

    public FacetInfo(string solrName, string name, string label)
    {
      SolrName = solrName;
      Name = name;
      Label = label;
      FacetValuesData = new Dictionary<string, int>();
      FacetIndexedTypeItems = new Collection<Item>();
    }

    public override string ToString()
    {
      // For Name "state" and Label "State" this gives "state State".
      return string.Format(CultureInfo.InvariantCulture, "{0} {1}", Name, Label);
    }
  }
}
