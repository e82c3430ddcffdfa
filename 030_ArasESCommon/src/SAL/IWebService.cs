using System;
using System.Collections.Generic;

namespace Aras.ES.Common.SAL
{
  /// <summary>
  /// The transport to the search cluster: sends the parameters of one request to a handler of a
  /// core and returns the response document (XML).
  /// </summary>
  public interface IWebService
  {
    string Send(Uri handlerUrl, string cryptoPassword, IList<KeyValuePair<string, string>> parameters);
  }
}
