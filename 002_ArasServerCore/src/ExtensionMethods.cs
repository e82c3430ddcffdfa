using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Aras.Cryptography;

namespace Aras.Server.Core
{
  internal static class ExtensionMethods
  {
    internal static string WrapInEnvelope(this string xmlToWrap)
    {
      // The caller's XML is inserted unescaped, so it must already be a well-formed fragment for
      // the envelope to parse.
      var sb = new StringBuilder("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>");
      
      sb.Append(xmlToWrap);
      
      sb.Append("</SOAP-ENV:Body></SOAP-ENV:Envelope>");

      return sb.ToString();
    }

    /// <summary>
    /// Produces a 16-character uppercase hex string from the first 8 hash bytes, e.g. bytes 0A 1B …
    /// become "0A1B…".
    /// </summary>
    internal static string HashString16(this string input)
    {
      // ASCII encoding turns every non-ASCII character into '?', so inputs differing only there
      // hash alike.
      var asciiBytes = (new ASCIIEncoding()).GetBytes(input);
      var hashedBytes = new HashAlgorithmProvider()
        .CreateXxHash64Algorithm()
        .ComputeHash(asciiBytes);
      var builder = new StringBuilder(16); //since we need only 8 bytes for 16 chars

      for (var index = 0; index <= 7; index++)
      {
        builder.AppendFormat(CultureInfo.InvariantCulture, "{0:X2}", hashedBytes[index]);
      }
      
      return builder.ToString();
    }

    internal static bool NotEmpty(this string value) => !string.IsNullOrEmpty(value);

    internal static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    /// <summary>
    /// Adds the value to the key's list, creating the list for a new key. A value may stand in a
    /// list more than once.
    /// </summary>
    internal static void AddValueToList<TKey, TValue>(this Dictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
      where TKey : notnull
    {
      if (!dictionary.TryGetValue(key, out var values))
      {
        values = new List<TValue>();
        dictionary.Add(key, values);
      }

      values.Add(value);
    }

    /// <summary>
    /// Adds the value to the key's set, creating the set for a new key.
    /// </summary>
    internal static void AddValueToHashSet<TKey, TValue>(this Dictionary<TKey, HashSet<TValue>> dictionary, TKey key, TValue value)
      where TKey : notnull
    {
      if (!dictionary.TryGetValue(key, out var values))
      {
        values = new HashSet<TValue>();
        dictionary.Add(key, values);
      }

      values.Add(value);
    }
  }
}
