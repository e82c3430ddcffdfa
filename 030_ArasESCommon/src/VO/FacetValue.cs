namespace Aras.ES.Common.VO
{
  /// <summary>
  /// One value of a facet, its hit count and whether the user picked it as a filter.
  /// </summary>
  public class FacetValue
  {
    public FacetValue(string value, int count, bool isSelected)
    {
      Value = value;
      Count = count;
      IsSelected = isSelected;
    }

    public string Value { get; private set; }

    public int Count { get; private set; }

    public bool IsSelected { get; private set; }
  }
}
