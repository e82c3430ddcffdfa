/*
 * String constants for the item property modes read and write.
 */
namespace Aras.TDF.Base
{
  public static class ItemPropertyMode
  {
    public const string Read = "read";

    public const string Write = "write";
  }
}
