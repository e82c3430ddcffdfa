using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Globalization;

namespace Aras.Server.Core
{
  /// <summary>
  /// Formats messages from the error cache using invariant culture.
  /// </summary>
  internal class ErrorLookupInternal : IErrorLookup
  {
    private readonly ICacheErrorLookup _cache;

    /// <summary>
    /// Initializes a new instance of the <see cref="Core.ErrorLookupInternal"/> class.
    /// </summary>
    /// <param name="Cache">The cache that contains mapping of error names to messages; name is case insensitive.</param>
    public ErrorLookupInternal(ICacheErrorLookup Cache)
    {
      _cache = Cache;
    }

    /// <summary>
    /// Lookups the specified name in the error table.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>System.String.</returns>
    public string Lookup(string name)
    {
      return LookupMessage(name);
    }

    /// <summary>
    /// Lookups the specified name and does a string replace with the par1 value if found.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="par1"></param>
    /// <returns></returns>
    public string Lookup(string name, string par1)
    {
      return ComposeMessage(name, par1, string.Empty, string.Empty, 1);
    }

    /// <summary>
    /// Lookups the specified name and does a string replace with the par1 and par2 value if found.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="par1"></param>
    /// <param name="par2"></param>
    /// <returns></returns>
    public string Lookup(string name, string par1, string par2)
    {
      return ComposeMessage(name, par1, par2, string.Empty, 2);
    }

    /// <summary>
    /// Lookups the specified name and does a string replace with the par1, par2 and par3 value if found.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="par1"></param>
    /// <param name="par2"></param>
    /// <param name="par3"></param>
    /// <returns></returns>
    public string Lookup(string name, object par1, string par2, string par3)
    {
      return ComposeMessage(name, par1, par2, par3, 3);
    }

    ///<summary>
    /// Lookups the specified name and does a string replace with the parameters' values if found.
    ///</summary>
    ///<param name="name"> The name.</param>
    ///<param name="parameters"> Array with additional params.</param> 
    ///<returns></returns>
    public string Lookup(string name, object[] parameters)
    {
      // A missing or empty message is returned unchanged, without formatting. The parameters fill
      // {0}, {1} and so on in order.
      string strRes = LookupMessage(name);
      if (!string.IsNullOrEmpty(strRes))
      {
        return string.Format(CultureInfo.InvariantCulture, strRes, parameters);
      }
      return strRes;
    }
    #region [private functions]

    /// <summary>
    /// reps sets how many of the arguments are passed to string.Format. Any other value returns the
    /// raw message.
    /// </summary>
    private string ComposeMessage(string name, object par1, object par2, object par3, int reps)
    {
      string strRes = LookupMessage(name);
      if (!string.IsNullOrEmpty(strRes))
      {

        // A template with a placeholder index beyond the arguments passed causes string.Format to
        // throw FormatException.
        string composedString = reps switch
        {
          1 => string.Format(CultureInfo.InvariantCulture, strRes, par1),
          2 => string.Format(CultureInfo.InvariantCulture, strRes, par1, par2),
          3 => string.Format(CultureInfo.InvariantCulture, strRes, par1, par2, par3),
          _ => strRes,
        };
        strRes = composedString;
      }
      return strRes;
    }

    private string LookupMessage(string name)
    {
      return _cache.GetLookupMessage(name);
    }

    #endregion
  }
}
