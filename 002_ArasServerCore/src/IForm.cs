using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Contract for form operations, each reading a request document and filling a response
    /// document.
    /// </summary>
    internal interface IForm
    {
        void FormFromItemType(XmlDocument inDom, XmlDocument outDom);
        /// <summary>
        /// Both documents are passed by reference, so the implementation may replace either one.
        /// </summary>
        void CloneForm(ref XmlDocument inDom, ref XmlDocument outDom);
        void GetItemTypeByFormId(XmlDocument itemDom, XmlDocument responseDom);
        void RebuildViewInternal(XmlDocument inDom, XmlDocument outDom);
        void GetFormForDisplay(XmlDocument inDom, XmlDocument outDom);
    }
}
