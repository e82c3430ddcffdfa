/*
 * Declares a contract of six operations, each taking an input and an output XmlDocument and
 * returning nothing, so results can only come back through those documents or side effects.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal;

internal interface IGetItemGrid
{
    void GenerateRelationshipsTabbar(XmlDocument inDom, XmlDocument outDom);

    void PopulateRelationshipsGrid(XmlDocument inDom, XmlDocument outDom);

    void PopulateRelationshipsTables(XmlDocument inDom, XmlDocument outDom);

    void GenerateParametersGrid(XmlDocument inDom, XmlDocument outDom);

    void GenerateRelationshipsTable(XmlDocument inDom, XmlDocument outDom);

    void GetConfigurableGridMetadata(XmlDocument inDom, XmlDocument outDom);
}
