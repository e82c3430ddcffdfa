/*
 * Declares lifecycle operations that read a request document and write into a response document:
 * listing next states and promoting an item. Two obsolete ref-based members remain; calling them
 * still compiles, with a warning.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Lifecycle operations of the server method API (CallContext.LifeCycle).
    /// </summary>
    public interface ILifecycle
    {
        void GetItemNextStates(XmlDocument inDom, XmlDocument outDom);

        void PromoteItem(XmlDocument inDom, XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void ResetLifecycle(ref XmlDocument inDom, ref XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void SetDefaultLifecycle(ref XmlDocument inDom, ref XmlDocument outDom);
    }
}
