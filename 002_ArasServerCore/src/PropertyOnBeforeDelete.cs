/*
 * Before Properties are deleted, fetches source_id, data_type, data_source and name for every id
 * being deleted in one query. It stores the resulting Item nodes in request state for
 * PropertyOnAfterDelete, which reads those same four fields.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class PropertyOnBeforeDelete : IInternalMethod
{
  private readonly IContextState _requestState;
  private readonly IGetItem _getItem;

  public PropertyOnBeforeDelete(
    IContextState requestState, 
    IGetItem getItem)
  {
    this._requestState = requestState;
    this._getItem = getItem;
  }

  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    OnBeforeDeleteEventArgs onBeforeDeleteEventArgs = (OnBeforeDeleteEventArgs)eventData;

    var getInDom = BaseXml.CreateNewXMLDocument();
    var getOutDom = BaseXml.CreateNewXMLDocument();

    var query = "<Item type=\"Property\" action=\"get\" idlist=\"" + System.Security.SecurityElement.Escape(string.Join(",", onBeforeDeleteEventArgs.IdList)) + "\" select=\"source_id, data_type, data_source, name\" />";
    getInDom.LoadXml(query);
    this._getItem.GetItem(getInDom, getOutDom);

    if (Soap.HasAnyFault(getOutDom))
    {
      throw new InnovatorServerException(getOutDom);
    }

    // Result items are matched under Envelope and Body whether those elements carry the SOAP 1.1
    // envelope namespace or no namespace.
    var properties = getOutDom.SelectNodes(@"/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item");
    List<XmlNodeList> deletedPropertiesList = new List<XmlNodeList> { properties };
    // Wrapped in a list because PropertyOnAfterDelete takes its batch with Last() and then removes
    // it.
    this._requestState.Add("deletedPropertiesList", deletedPropertiesList);
  }
}
