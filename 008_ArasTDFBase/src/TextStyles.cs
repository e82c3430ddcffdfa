/*
 * String constants for text style names, from italic and bold to sub and sup.
 */
namespace Aras.TDF.Base
{
  public static class TextStyles
  {
    public const string Italic = "italic";

    public const string Bold = "bold";

    public const string Underline = "under";

    public const string Strikeout = "strike";

    public const string Sub = "sub";

    public const string Sup = "sup";
  }
}
