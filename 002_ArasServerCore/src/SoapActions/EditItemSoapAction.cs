/*
 * Runs the EditItem SOAP action by forwarding the request and response documents unchanged to
 * IEditItemModule.EditItem.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(actionName: Name)]
    internal sealed class EditItemSoapAction : ISoapActionHandler
    {
        /// <summary>
        /// Serves as both the attribute argument and the name the handler is registered under.
        /// </summary>
        private const string Name = "EditItem";
        private readonly IEditItemModule _editItem;

        public EditItemSoapAction(IEditItemModule editItem)
        {
            _editItem = editItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _editItem.EditItem(inDom, outDom);
        }
    }
}
