/*
 * Declares builders for tab bars, relationship grids and tables, a parameters grid and
 * configurable grid metadata. Each one takes a request XmlDocument and a response XmlDocument.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IGetItemGrid
    {
        void GenerateRelationshipsTabbar(XmlDocument inDom, XmlDocument outDom);
        void PopulateRelationshipsGrid(XmlDocument inDom, XmlDocument outDom);
        void PopulateRelationshipsTables(XmlDocument inDom, XmlDocument outDom);
        void GenerateParametersGrid(XmlDocument inDom, XmlDocument outDom);
        void GenerateRelationshipsTable(XmlDocument inDom, XmlDocument outDom);
        void GetConfigurableGridMetadata(XmlDocument inDom, XmlDocument outDom);
    }
}
