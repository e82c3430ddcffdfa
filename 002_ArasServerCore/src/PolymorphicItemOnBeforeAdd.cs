/*
 * Resolves the request item's ItemType through the cache. When it is polymorphic, it rejects the
 * add with the polymorphic_item_onBeforeAdd general server fault. Items whose ItemType has any
 * other implementation type pass through.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core;

internal class PolymorphicItemOnBeforeAdd(ICacheItemType cacheItemType, IErrorLookup errorLookup) : IInternalMethod
{
  private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
  {
    var notNullRequestItem = Soap.GetNotNullRequestItem(inDom, errorLookup);
    if (cacheItemType.GetItemType(notNullRequestItem).ImplementationType != ImplementationType.Polymorphic)
      return;

    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorLookup.Lookup("polymorphic_item_onBeforeAdd"));
  }

  void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData) =>
    IInternalMethod_Main(inDom, outDom);
}
