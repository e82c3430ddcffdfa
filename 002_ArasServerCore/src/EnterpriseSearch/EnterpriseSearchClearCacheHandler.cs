/*
 * Does nothing when run: its Main entry point accepts the request documents and returns
 * immediately.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.EnterpriseSearch
{
  internal class EnterpriseSearchClearCacheHandler : IInternalMethod
  {
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
    }
  }
}
