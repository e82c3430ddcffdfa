/*
 * Edits one declaration inside a class rule of a CSS string with regular expressions, but only
 * when TestCss accepts the whole string; otherwise the input comes back unchanged. Both editors
 * split the string at the first rule for the class into three parts: the text through its opening
 * brace, the body, and the text from its closing brace. They then rebuild the string around a
 * changed body.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  class Css : ICss
  {
    #region Methods
    public string RemovePropertyStyle(ref string css, string propName, string styleName)
    {
      if (!TestCss(css))
        return css;

      var reProp = new Regex(@"(.*?\." + propName + @"[ \t]*\{)(.*?)(\}.*)");
      var reMatches = reProp.Matches(css);

      if (reMatches.Count == 0)
        return css;

      var beforeClass = reMatches[0].Groups[1];
      var afterClass = reMatches[0].Groups[3];
      var classText = reMatches[0].Groups[2];
      // Drops the first declaration of the style together with one preceding space, tab or
      // semicolon, so body "color:red;width:1" without width becomes "color:red".
      var reStleName = new Regex(@"(.*?)(?:^| |\t|;)" + styleName + @"[ \t]*:[ \t]*.+?[ \t]*(?:;|$)(.*)");
      var newClassText = reStleName.Replace(classText.ToString(), "$1$2");

      css = beforeClass + newClassText + afterClass;
      return css;
    }

    public string SetPropertyStyleInternal(string css, string propName, string styleName, string styleValue)
    {
      if (!TestCss(css))
        return css;

      var reProp = new Regex(@"(.*?\." + propName + @"[ \t]*\{)(.*?)(\}.*)");
      var reMatches = reProp.Matches(css);
      var newClassText = styleName + @":" + styleValue;

      // A missing class is appended, so css "" with class a and color red becomes " .a
      // {color:red}".
      if (reMatches.Count == 0)
        return css + @" ." + propName + @" {" + newClassText + @"}";

      var matchProp = reMatches[0];
      var beforeClass = matchProp.Groups[1];
      var afterClass = matchProp.Groups[3];
      var classText = matchProp.Groups[2];

      reProp = new Regex(string.Format(CultureInfo.CurrentCulture, @"((?:^| |\t|;){0}[ \t]*:[ \t]*).+?([ \t]*(?:;|$))", styleName));
      var classValue = classText.ToString();
      if (reProp.IsMatch(classValue))
      {
        newClassText = reProp.Replace(classValue, @"$1" + styleValue + @"$2");
      }
      else if (string.Compare(classValue.Trim(), string.Empty, StringComparison.Ordinal) != 0)
        newClassText = classValue + @"; " + newClassText;

      return beforeClass + newClassText + afterClass;
    }

    public bool TestCss(string css)
    {
      if (css == null)
        return false;

      // Empty input passes; class names, style names and values can't hold spaces, dots,
      // semicolons or braces, and style names and values can't hold colons either.
      var re = new Regex(@"^[ \t]*(\.[^ \t\{\};\.]+[ \t]*\{[ \t]*([^ \t\{\};:\.]+[ \t]*:[ \t]*[^ \t\{\};:\.]+[ \t]*;[ \t]*)*([^ \t\{\};:\.]+[ \t]*:[ \t]*[^ \t\{\};:\.]+[ \t]*)?\}[ \t]*)*$");
      return re.IsMatch(css);
    }
    #endregion
  }
}
