using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Used instead of RM Update(item)
    /// </summary>
    public interface IAddItem
    {
        /// <summary>
        /// Obsolete, but only as a warning, so existing callers still compile.
        /// </summary>
        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void AddItem(ref XmlDocument itemDom, ref XmlDocument responseDom);
    }
}
