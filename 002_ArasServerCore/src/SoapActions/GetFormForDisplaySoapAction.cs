/*
 * Returns a Form together with its form events, bodies, fields and field events for display. The
 * form is found by id, or by name through the form cache when no id is given. It is then read with
 * a fixed nested get request, and the resulting item is copied into the response body. A request
 * without a Form item gets a SOAP fault, while a missing id and name, or a failed read, throw an
 * exception.
 */
using System.Security;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("GetFormForDisplay")]
  internal sealed class GetFormForDisplaySoapAction : IActionHandler
  {
    private readonly IErrorLookup _errorLookup;
    private readonly IGetItem _getItem;
    private readonly ICacheForm _cacheForm;

    public GetFormForDisplaySoapAction(
      IErrorLookup errorLookup,
      IGetItem getItem,
      ICacheForm cacheForm)
    {
      _errorLookup = errorLookup;
      _getItem = getItem;
      _cacheForm = cacheForm;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      XmlElement formItem = (XmlElement)inDom.SelectSingleNode("//Item[@type='Form']");
      // A missing Form item yields a fault in outDom rather than an exception.
      if (formItem == null)
      {
        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, "Criteria is not specified");
        return;
      }

      string formId = BaseXml.GetNodeElement(formItem, "id");
      // The id wins over the name; the name is consulted only when the id is empty.
      if (string.IsNullOrEmpty(formId))
      {
        var formName = BaseXml.GetNodeElement(formItem, "name");
        if (string.IsNullOrEmpty(formName))
        {
          throw ServerExceptionFactory.Create(_errorLookup, typeof(MissingCriteriaException));
        }

        formId = _cacheForm.GetFormIdByName(formName);
      }

      XmlElement formInfo = GetFormForDisplay_Implementation(formId);

      // ImportNode with deep set to true copies the whole element tree from the helper's own
      // document, so it can be appended to outDom.
      Soap.MakeBordersImplementation(outDom).AppendChild(outDom.ImportNode(formInfo, true));
    }

    /// <summary>
    /// Builds a get request that selects the display columns of the Form and three nested
    /// relationship levels. SecurityElement.Escape encodes XML special characters in the id so it
    /// cannot alter the request markup.
    /// </summary>
    private XmlElement GetFormForDisplay_Implementation(string id)
    {
      XmlDocument inDom = BaseXml.CreateNewXMLDocument("<Item type='Form' action='get' select='locked_by_id,keyed_name,name,description,core,stylesheet,height,width,label'>" +
        "  <id>" + SecurityElement.Escape(id) + "</id>" +
        "  <Relationships>" +
        "    <Item type='Form Event' action='get' select='keyed_name,form_event,related_id(keyed_name,name,method_type,method_code)' isCriteria='0'/>" +
        "    <Item type='Body' action='get' select='keyed_name,bg_color,bg_image,bg_repeat,bg_attach,css' isCriteria='0'>" +
        "      <Relationships>" +
        "        <Item type='Field' action='get' select='keyed_name,name,css,orientation,list_no_blank,field_type,propertytype_id,tab_index,tab_stop,is_visible,text_align,font_color,positioning,z_index,x,y,width,height,clip_rectangle,clip_overflow,border_width,legend,label_position,label,default_value,font_family,font_size,font_weight,bg_color,display_length,textarea_rows,textarea_cols,listbox_size,html_code,is_disabled,container,sort_order,display_length_unit,xclass_field_width,xclass_text_width' isCriteria='0'>" +
        "          <Relationships>" +
        "            <Item type='Field Event' action='get' select='keyed_name,field_event,related_id(keyed_name,name,method_type,method_code)' isCriteria='0'/>" +
        "          </Relationships>" +
        "        </Item>" +
        "      </Relationships>" +
        "    </Item>" +
        "  </Relationships>" +
        "</Item>");

      XmlDocument outDom = BaseXml.CreateNewXMLDocument();
      _getItem.GetItem(inDom, outDom);

      // A fault from the read becomes an exception carrying the fault document, so the caller's
      // response is not filled.
      if (Soap.HasAnyFault(outDom))
      {
        throw new InnovatorServerException(outDom);
      }

      return Soap.GetNotNullResponseItem(outDom, _errorLookup);
    }
  }
}
