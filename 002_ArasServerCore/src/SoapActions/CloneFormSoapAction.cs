/*
 * Clones a Form. The request must contain a Form item with a non-empty newFormName attribute. The
 * item is copied through the export/import service, the copy's Form element is turned into an
 * update that sets the new name, and the update's result replaces the response. Each failure
 * writes a SOAP fault into outDom and returns.
 */
using System.Xml;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("CloneForm")]
  internal sealed class CloneFormSoapAction : IActionHandler
  {
    private readonly IErrorLookup _errorLookup;
    private readonly IExportImport _exportImport;
    private readonly IUpdateItem _updateItem;

    public CloneFormSoapAction(
      IErrorLookup errorLookup,
      IExportImport exportImport,
      IUpdateItem updateItem)
    {
      _errorLookup = errorLookup;
      _exportImport = exportImport;
      _updateItem = updateItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      XmlElement formItem = (XmlElement)inDom.SelectSingleNode("//Item[@type='Form']");
      if (formItem == null)
      {
        var errorDetail = _errorLookup.Lookup("CloneForm_InternalError");
        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorDetail, "Form: CloneForm: Form is not found in the request");
        return;
      }

      string newName = string.Empty;
      if (formItem.HasAttribute("newFormName"))
      {
        newName = formItem.GetAttribute("newFormName");
      }

      // A newFormName attribute that is present but empty fails the same way as a missing one.
      if (string.IsNullOrEmpty(newName))
      {
        var errorDetail = _errorLookup.Lookup("CloneForm_NewFormNameNotSpecified");
        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorDetail);
        return;
      }

      _exportImport.CopyItem2Internal(inDom, outDom);
      // A fault from the copy is left in outDom as the final response.
      if (Soap.HasAnyFault(outDom))
      {
        return;
      }

      formItem = (XmlElement)outDom.SelectSingleNode("//Item[@type='Form']");
      if (formItem == null)
      {
        var errorDetail = _errorLookup.Lookup("CloneForm_InternalError");
        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorDetail, "Form: CloneForm: Form is not found in the result of Copy");
        return;
      }

      formItem.SetAttribute("action", "update");
      XmlItem.SetItemProperty(formItem, "name", newName);

      // The update reads outDom as its request, so it writes into a separate document; that result
      // is then loaded back over outDom's contents.
      var responseDom = BaseXml.CreateNewXMLDocument();
      _updateItem.UpdateItem(outDom, responseDom);

      XmlHelper.LoadXml(outDom, responseDom.DocumentElement.OuterXml);
    }
  }
}
