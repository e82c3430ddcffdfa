/*
 * Splits a file selector string into a path prefix and a postfix produced by a registered function
 * handler. Parse scans for the first dot outside quotes and reads the text from that dot up to '('
 * as the function name. It then reads the bracketed argument text, splits it on ';' into
 * name=value FunctionParam objects and passes them to the handler. GetTextBeforeSymbol does all
 * the scanning: it skips quoted text, tracks bracket nesting and moves a shared position forward
 * so each caller continues where the last one stopped. Input that starts with "<Item" is passed
 * through whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.SSVC
{
  internal class FileSelectorParser
  {
    /// <summary>
    /// The quote characters that open and close literal text; inside a literal, dots, brackets and
    /// separators are ignored.
    /// </summary>
    private const string PossibleQuotas = "'\"";
    /// <summary>
    /// Closing brackets index-aligned with PossibleOpenBrackets, so ')' at 0 pairs with '(' at 0
    /// and ']' at 1 pairs with '['.
    /// </summary>
    private const string PossibleCloseBrackets = ")]";
    private const string PossibleOpenBrackets = "([";
    private readonly IErrorLookup _errorLookup;

    internal Dictionary<string, FunctionHandler> FunctionHandlers { get; }

    internal FileSelectorParser(IErrorLookup errorLookup, Dictionary<string, FunctionHandler> functionHandlers)
    {
      _errorLookup = errorLookup;
      FunctionHandlers = functionHandlers;
    }

    /// <summary>
    /// Function names are matched ignoring case, so ".F" and ".f" find the same handler.
    /// </summary>
    internal FileSelectorParser(IErrorLookup errorLookup) : this(errorLookup, new Dictionary<string, FunctionHandler>(StringComparer.OrdinalIgnoreCase))
    {
    }

    internal FileSelector Parse(string originalSyntax)
    {
      // AML item markup is not a selector expression, so it becomes a selector with empty postfix
      // parts.
      if (Regex.IsMatch(originalSyntax, "^\\s*<Item"))
      {
        return new FileSelector(originalSyntax, string.Empty, string.Empty);
      }

      var syntaxLength = originalSyntax.Length;
      var isOpenQuota = false;
      var quotaSymbol = '_';
      for (var dotSymbolPos = 0; dotSymbolPos < syntaxLength; dotSymbolPos++)
      {
        var currentChar = originalSyntax[dotSymbolPos];
        if (isOpenQuota)
        {
          // A quoted run ends only at the same quote character that opened it, so "a'b" inside
          // double quotes stays literal.
          isOpenQuota = currentChar != quotaSymbol;
          continue;
        }

        if (PossibleQuotas.Contains(currentChar))
        {
          isOpenQuota = true;
          quotaSymbol = currentChar;
          continue;
        }

        // Any dot outside quotes must start a registered function; an unknown name throws below
        // rather than being treated as a plain path.
        if (currentChar == '.')
        {
          var dotSymbolCurrentPos = dotSymbolPos; // To not modify the loop iteration dotSymbolPos value

          // Possible function detected
          string functionName = GetTextBeforeSymbol(originalSyntax, syntaxLength, '(', ref dotSymbolCurrentPos, _errorLookup);
          // The name keeps its leading dot and any text up to the first top-level '('. For
          // "folder.f(a=1)" the dot is at 6, functionName is ".f" and dotSymbolCurrentPos moves to
          // 8, the '('.
          if (FunctionHandlers.TryGetValue(functionName, out var functionHandler))
          {

            // The scan starts on '(' and pushes it, so it stops at the matching ')'; the result
            // "(a=1" loses its '(' to become "a=1", and the position is left on the ')'.
            string parametersInBrackets = GetTextBeforeSymbol(originalSyntax, syntaxLength, ')', ref dotSymbolCurrentPos, _errorLookup).Trim().Substring(1);
            dotSymbolCurrentPos++;  // one more symbol for closing bracket
            // Only whitespace may follow the closing bracket; "x.f(a=1).g" fails here.
            if (dotSymbolCurrentPos < syntaxLength && !string.IsNullOrEmpty(originalSyntax.Substring(dotSymbolCurrentPos).Trim()))
            {
              throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_FileSelectorParserFunctionMustBeInTheEnd"), functionName));
            }

            var paramsList = GetParamsList(parametersInBrackets, _errorLookup);
            // The prefix is everything before the dot, e.g. "folder" for "folder.f(a=1)".
            var prefixPath = originalSyntax.Remove(dotSymbolPos);
            if (functionHandler == null)
            {
              return new FileSelector(originalSyntax, string.Empty, string.Empty);
            }

            string postfixPath = functionHandler.Invoke(paramsList);
            var fileSelector = new FileSelector(prefixPath, postfixPath, originalSyntax);
            return fileSelector;
          }

          throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_FileSelectorParserUnknownFunction"), functionName, dotSymbolPos));
        }
      }

      // No unquoted dot was found, so the whole string is a plain path.
      return new FileSelector(originalSyntax, string.Empty, string.Empty);
    }

    /// <summary>
    /// Returns the text from startPosition up to, not including, the first endSymbol that is
    /// outside quotes and outside any open bracket, and leaves startPosition on that symbol. If no
    /// such symbol exists, it returns the rest of the text and sets startPosition to pathLength,
    /// unless a quote or bracket is still open, which throws.
    /// </summary>
    private static string GetTextBeforeSymbol(string text, int pathLength, char endSymbol, ref int startPosition, IErrorLookup errorLookup)
    {
      var isOpenQuota = false;
      var quotaSymbol = '1';
      var unclosedBrackets = new Stack<char>();
      for (var currentPosition = startPosition; currentPosition < pathLength; currentPosition++)
      {
        var currentChar = text[currentPosition];
        if (isOpenQuota)
        {
          isOpenQuota = (currentChar != quotaSymbol);
          continue;
        }

        if (PossibleQuotas.Contains(currentChar))
        {
          isOpenQuota = true;
          quotaSymbol = currentChar;
          continue;
        }

        // A close bracket must match the most recently opened bracket; a ')' with nothing open, or
        // closing a '[', throws.
        var closeBracketPosition = PossibleCloseBrackets.IndexOf(currentChar);
        if (closeBracketPosition >= 0)
        {
          bool isWrongBrackets = true;
          if (unclosedBrackets.Count > 0)
          {
            isWrongBrackets = unclosedBrackets.Pop() != PossibleOpenBrackets[closeBracketPosition];
          }

          if (isWrongBrackets)
          {
            throw new ArgumentException(
                string.Format(CultureInfo.InvariantCulture, errorLookup.Lookup("SSVC_FileSelectorParserWrongCloseBracketPos"), currentPosition, text));
          }
        }

        bool isOpenBracket = PossibleOpenBrackets.Contains(currentChar);
        // An open bracket that is itself the end symbol is not pushed, so a search for '(' stops
        // on the first top-level '('.
        if (isOpenBracket && currentChar != endSymbol)
        {
          unclosedBrackets.Push(currentChar);
          continue;
        }

        if (currentChar == endSymbol && unclosedBrackets.Count == 0)
        {
          // OK, we got the end symbol. Let's return the result string.
          var lastPosition = startPosition;
          startPosition = currentPosition;
          return text.Substring(lastPosition, currentPosition - lastPosition);
        }
      }

      if (isOpenQuota)
      {
        throw new ArgumentException(
            string.Format(CultureInfo.InvariantCulture, errorLookup.Lookup("SSVC_FileSelectorParserUnclosedQuota"), text));
      }

      if (unclosedBrackets.Count > 0)
      {
        throw new ArgumentException(
            string.Format(CultureInfo.InvariantCulture, errorLookup.Lookup("SSVC_FileSelectorParserWrongBracketBalance"), text));
      }

      var position = startPosition;
      startPosition = pathLength;
      return text.Substring(position);
    }

    /// <summary>
    /// Returns the index and length of the operator in one raw parameter, or null for a blank
    /// parameter so the caller can skip it. "=" is the only operator, and its first occurrence is
    /// used. A parameter with no '=' after a non-quote character, such as "a", throws.
    /// </summary>
    private static Tuple<int,int> GetOperatorPosAndLength(string param, IErrorLookup errorLookup)
    {
      // Support the following operators
      Tuple<int, int> result = null;
      if (string.IsNullOrWhiteSpace(param))
      {
        return result;
      }

      string[] possibleOperators = new[] { "=" };
      foreach (var operatorValue in possibleOperators)
      {
        string pattern = string.Format(
          CultureInfo.InvariantCulture,
          "[^\"']+{0}",
          operatorValue);
        if (Regex.IsMatch(param, pattern))
        {
          var pos = param.IndexOf(operatorValue, StringComparison.OrdinalIgnoreCase);
          if (pos >= 0)
          {
            result = new Tuple<int, int>(pos, operatorValue.Length);
            return result;
          }
        }
      }

      throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, errorLookup.Lookup("SSVC_FileSelectorParserCanNotRecognizeOperator"), param));
    }

    private static List<FunctionParam> GetParamsList(string paramsStr, IErrorLookup errorLookup)
    {
      // Constructs the parameters array (name[-OPERATOR]value)
      var paramsList = new List<FunctionParam>();
      var paramsLength = paramsStr.Length;
      // Each call leaves position on the ';' and the loop increment steps past it. "a=1; b='x'"
      // yields ("a","=","1") and ("b","=","x"); empty pieces such as the one after a trailing ';'
      // are skipped.
      for (var position = 0; position < paramsLength; position++)
      {
        string rawParam = GetTextBeforeSymbol(paramsStr, paramsLength, ';', ref position, errorLookup).Trim();

        // Now, we've got 'rawParam' like "name='mvc'" or "mvc-folder = abcd" or even "a"
        // First, string must contain operator and pos of operator (between spaces). If no operators or spaces - stop with an error.
        Tuple<int, int> operatorPos = GetOperatorPosAndLength(rawParam, errorLookup);
        if (operatorPos == null)
          continue;

        // So, we have valid name=value param. Let's parse it.
        string pName = rawParam.Substring(0, operatorPos.Item1).Trim();
        if (string.IsNullOrEmpty(pName))
        {
          throw new ArgumentException(
              string.Format(CultureInfo.InvariantCulture, errorLookup.Lookup("SSVC_FileSelectorParserParamNameIsEmpty"),rawParam));
        }

        // A name starts with a letter or "xp-" and continues with letters, digits or underscores,
        // ignoring case.
        string namePattern = @"^([a-z]|(xp\-))[a-z0-9_]*$";
        if (!Regex.IsMatch(pName, namePattern, RegexOptions.IgnoreCase))
        {
          throw new ArgumentException(
              string.Format(CultureInfo.InvariantCulture, errorLookup.Lookup("SSVC_FileSelectorParserParamNameContainsWrongSymbols"),rawParam, namePattern));
        }

        var pOperator = rawParam.Substring(operatorPos.Item1, operatorPos.Item2);
        var pValue = rawParam.Substring(operatorPos.Item1 + operatorPos.Item2).Trim();

        // Value must be quoted or contain no '=' and quote symbols
        var valuePattern = @"^((""[^""]*"")|('[^']*')|([^='""]*))$";
        if (!Regex.IsMatch(pValue, valuePattern))
        {
          throw new ArgumentException(
              string.Format(CultureInfo.InvariantCulture, errorLookup.Lookup("SSVC_FileSelectorParserParamValueContainsWrongSymbols"),rawParam, valuePattern));
        }

        // Now, trim quotes, if any
        pValue = TrimQuotedValue(pValue);
        var functionParam = new FunctionParam(pName, pOperator, pValue);
        paramsList.Add(functionParam);
        
      }

      return paramsList;
    }

    /// <summary>
    /// Strips the surrounding quote character from values of two or more characters that start with
    /// a quote; "'mvc'" becomes "mvc". Trim removes every repeat of that character at both ends,
    /// and the value pattern already rules out inner quotes of the same kind.
    /// </summary>
    private static string TrimQuotedValue(string value)
    {
      // trim quote symbols if any
      if (value.Length >= 2)
      {
        var quoteSymbol = value[0];
        if (PossibleQuotas.Contains(quoteSymbol))
        {
          value = value.Trim(quoteSymbol);
        }
      }
      return value;
    }

    internal class FunctionParam
    {
      internal string Name { get; set; }

      internal string Operator { get; set; }

      internal string Value { get; set; }

      internal FunctionParam(string name, string operatorValue, string value)
      {
        Name = name;
        Operator = operatorValue;
        Value = value;
      }
    }

    /// <summary>
    /// Receives the parsed parameters and returns the postfix path stored in the FileSelector.
    /// </summary>
    internal delegate string FunctionHandler(IEnumerable<FunctionParam> paramsEnum);
  }
}
