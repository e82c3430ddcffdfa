using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// interface for ExportImport module.
    /// </summary>
    internal interface IExportImport
    {
        /// <summary>
        /// Add parent and child items to existing DOM using stored procedure
        /// </summary>
        /// <param name="inDom">Input dom to return the response</param>
        /// <param name="responseDom">resultant Dom which has all the data</param>
        void CopyItem(XmlDocument inDom, XmlDocument responseDom);

        /// <summary>
        /// The overloads either use default options or take options and a list of the items copied.
        /// </summary>
        void CopyItem2Internal(XmlDocument itemDom, XmlDocument responseDom);
        void CopyItem2Internal(XmlDocument itemDom, CopyItemOptions options, CopiedItemsList copiedItems, XmlDocument responseDom);
        /// <summary>
        /// Copies from itemDom into responseDom.
        /// </summary>
        void CopyItemExInternal(XmlDocument itemDom, XmlDocument responseDom);
    }
}
