namespace Aras.Server.Core
{
    using System;
    using System.Xml;
    using Aras.Server.Core.Abstractions;

    /// <summary>
    /// Public wrapper for item copying. The copy calls forward to the internal export/import
    /// service.
    /// </summary>
    public class ExportImport : CCProxy, IExportImport
    {
        private readonly Abstractions.Internal.IExportImport _exportImport;

        internal ExportImport(Abstractions.Internal.IExportImport exportImport)
        {
            _exportImport = exportImport;
        }

        public void CopyItem2Internal(XmlDocument itemDom, XmlDocument responseDom)
        {
            _exportImport.CopyItem2Internal(itemDom, responseDom);
        }

        /// <summary>
        /// Obsolete starting from 11.0 SP9. Returns nothing
        /// </summary>
        [Obsolete("Obsolete starting from 11.0 SP9. Use 'ReplaceFile' action instead.", true)]
        public void RenamePhysicalFiles(XmlDocument outDom)
        {
            // Neither obsolete file method touches any file. Each only writes an OK result into
            // the output document.
            Soap.SetResult(outDom, "OK");
        }

        /// <summary>
        /// Obsolete starting from 11.0 SP9. Returns nothing
        /// </summary>
        [Obsolete("Obsolete starting from 11.0 SP9. Use 'ReplaceFile' action instead.", true)]
        public void RestoreRenamedFiles(XmlDocument outDom)
        {
            Soap.SetResult(outDom, "OK");
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void CopyItem(ref XmlDocument inDom, ref XmlDocument outDom)
        {
            _exportImport.CopyItem(inDom, outDom);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void CopyItemEx(ref XmlDocument itemDom, ref XmlDocument passedResponseDom)
        {
            // Null arguments are rejected here, before the internal copy runs. The other copy
            // methods forward null without checking it.
            if (itemDom == null)
            {
                throw new ArgumentNullException("itemDom");
            }

            if (passedResponseDom == null)
            {
                throw new ArgumentNullException("passedResponseDom");
            }

            _exportImport.CopyItemExInternal(itemDom, passedResponseDom);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void CopyItem2(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            // Same path as CopyItem2Internal. The ref parameters are never reassigned, so the
            // caller's references stay the same.
            CopyItem2Internal(itemDom, responseDom);
        }
    }
}
