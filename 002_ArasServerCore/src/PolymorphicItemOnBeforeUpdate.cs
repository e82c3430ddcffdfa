using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
/// Handler bound to an update event. Unlike its siblings, Main is public rather than an explicit
/// interface implementation, but it acts the same way: a fault written into outDom, no exception.
/// </summary>
internal class PolymorphicItemOnBeforeUpdate : IInternalMethod
{
  private readonly ICacheItemType _cacheItemType;
  private readonly IErrorLookup _errorLookup;

  public PolymorphicItemOnBeforeUpdate(
    ICacheItemType cacheItemType,
    IErrorLookup errorLookup
    )
  {
    _cacheItemType = cacheItemType;
    _errorLookup = errorLookup;
  }

  /// <summary>
  /// We have to prevent cases when polymorphic Item conflicts with 
  /// polymorphic item created by "auto polymorphic item" calculation
  /// because it could lead to infinite polymorphic items calculation
  /// </summary>
  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
	  var requestItem = Soap.GetNotNullRequestItem( inDom, _errorLookup );

    // Only the implementation type of the item's type is tested. Items of every other
    // implementation type pass, and outDom stays untouched.
    if (_cacheItemType.GetItemType(requestItem).ImplementationType ==
      ImplementationType.Polymorphic)
    {
      Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault,
        _errorLookup.Lookup("polymorphic_item_onBeforeUpdate"));
    }
  }

}
