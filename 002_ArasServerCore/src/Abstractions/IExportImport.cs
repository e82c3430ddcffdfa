/*
 * Declares item copy operations from a request XmlDocument into a response XmlDocument, plus
 * physical file rename and restore.
 */
namespace Aras.Server.Core.Abstractions
{
    using System.Xml;

    public interface IExportImport
    {
        /// <summary>
        /// The only member not marked obsolete, and the only copy method taking its documents by
        /// value rather than by ref.
        /// </summary>
        void CopyItem2Internal(XmlDocument itemDom, XmlDocument responseDom);

        /// <summary>
        /// The true flag makes using either file method a compile error.
        /// </summary>
        [System.Obsolete("Obsolete starting from 11.0 SP9. Use 'ReplaceFile' action instead.", true)]
        void RenamePhysicalFiles(XmlDocument outDom);

        [System.Obsolete("Obsolete starting from 11.0 SP9. Use 'ReplaceFile' action instead.", true)]
        void RestoreRenamedFiles(XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void CopyItem(ref XmlDocument inDom, ref XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void CopyItemEx(ref XmlDocument itemDom, ref XmlDocument passedResponseDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void CopyItem2(ref XmlDocument itemDom, ref XmlDocument responseDom);
    }
}
