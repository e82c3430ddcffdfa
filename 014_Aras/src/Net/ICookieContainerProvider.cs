using System.Net;

namespace Aras.Net
{
  /// <summary>
  /// Supplies the cookie container that web requests made through ApplicationRequestProvider keep
  /// their cookies in.
  /// </summary>
  internal interface ICookieContainerProvider
  {
    CookieContainer CookieContainer { get; }
  }
}
