/*
 * Extends the base change tracker with history add and clear operations driven by XML.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Interfaces
{
    internal interface IChangeTracker : IChangeTrackerBase
    {
        void AddHistory(XmlDocument inDom, XmlDocument outDom);
        void ClearHistory(XmlDocument responseDom);
    }
}
