using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Grid data of relationships (CallContext.GetItemGrid).
    /// </summary>
    public interface IGetItemGrid
    {
        void PopulateRelationshipsTables(XmlDocument inDom, XmlDocument outDom);
    }
}
