using System.Net;

namespace Aras.Net
{
  internal static class CookieContainerProviderFactory
  {
    /// <summary>
    /// A provider with a container of its own, so cookies are shared only by the requests that
    /// are given this provider.
    /// </summary>
    internal static ICookieContainerProvider GetPerInstanceCookieContainerProvider()
    {
      return new PerInstanceCookieContainerProvider();
    }

    private sealed class PerInstanceCookieContainerProvider : ICookieContainerProvider
    {
      public CookieContainer CookieContainer { get; } = new CookieContainer();
    }
  }
}
