/*
 * String constants for item property source types: none, item and itemtype.
 */
namespace Aras.TDF.Base
{
  public static class ItemPropertySourceType
  {
    public const string None = "";

    public const string Item = "item";

    public const string ItemType = "itemtype";
  }
}
