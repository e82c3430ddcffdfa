using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
/// Handler bound to a delete event. It only writes a fault into outDom for polymorphic items and
/// never throws, so blocking the delete depends on the caller honouring that fault.
/// </summary>
internal class PolymorphicItemOnBeforeDelete : IInternalMethod
{
  private readonly ICacheItemType _cacheItemType;
  private readonly IErrorLookup _errorLookup;

  public PolymorphicItemOnBeforeDelete(
    ICacheItemType cacheItemType,
    IErrorLookup errorLookup)
  {
    _cacheItemType = cacheItemType;
    _errorLookup = errorLookup;
  }

  /// <summary>
  /// We have to prevent cases when polymorphic Item conflicts with 
  /// polymorphic item created by "auto polymorphic item" calculation
  /// because it could lead to infinite polymorphic items calculation
  /// </summary>
  private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
  {
	  var requestItem = Soap.GetNotNullRequestItem( inDom, _errorLookup );

    // Only the implementation type of the item's type is tested. Items of every other
    // implementation type pass, and outDom stays untouched.
    if (_cacheItemType.GetItemType(requestItem).ImplementationType ==
      ImplementationType.Polymorphic)
    {
      Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault,
        _errorLookup.Lookup("polymorphic_item_onBeforeDelete"));
    }
  }


  void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    this.IInternalMethod_Main(inDom, outDom);
  }
}
