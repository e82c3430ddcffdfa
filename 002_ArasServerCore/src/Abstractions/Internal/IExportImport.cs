/*
 * Declares item copy operations that read a request document and write their results into a
 * response document. The CopyItem2Internal overload with options also takes a CopiedItemsList that
 * the caller supplies.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Copies items, with or without their relationships.
    /// </summary>
    internal interface IExportImport
    {
        void CopyItem(XmlDocument inDom, XmlDocument responseDom);
        void CopyItem2Internal(XmlDocument itemDom, XmlDocument responseDom);
        void CopyItem2Internal(XmlDocument itemDom, CopyItemOptions options, CopiedItemsList copiedItems, XmlDocument responseDom);
        void CopyItemExInternal(XmlDocument itemDom, XmlDocument responseDom);
    }
}
