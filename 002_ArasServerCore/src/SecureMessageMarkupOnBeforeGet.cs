/*
 * An internal method whose Main does nothing, leaving both documents unchanged.
 */
#nullable enable

using System.Xml;

namespace Aras.Server.Core
{
  internal class SecureMessageMarkupOnBeforeGet : IInternalMethod
  {
    void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
    }
  }
}
