using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation;

/// <summary>
/// Represents "gn_GetGVDList" method.
/// </summary>
/// <remarks>
/// A "gn_GetGVDList" method returns GVD s that matched the specified item. It is expected that the client may need
/// to display GVD list to user to get explicit selection every time client tries to open Graph Navigator for specified item.
///
/// Input parameters:
///   item - item whose type id (typeId attribute) is matched against the GVD root item type;
///   item_type_id - item type id, used when item is not passed;
/// </remarks>
internal class GnGetGVDList : IInternalMethod
{
    private readonly IServerConnection _serverConnection;

    public GnGetGVDList(IServerConnection serverConnection)
    {
        _serverConnection = serverConnection;
    }

    /// <inheritdoc />
    /// <remarks>
    /// It is the responsibility of the client to make sure all input parameters are valid and no exceptions will be
    /// thrown during method execution.
    /// </remarks>
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
        var innovator = new Innovator(_serverConnection);
        var itemInDom = innovator.getItemInDom(inDom);

        var item = itemInDom.getPropertyItem("item");
        var itemOrItemTypeId = item is not null
            ? item.getAttribute("typeId")
            : itemInDom.getProperty("item_type_id");

        // An item with no typeId attribute falls through to this error even when item_type_id was
        // sent.
        if (string.IsNullOrEmpty(itemOrItemTypeId))
        {
            throw new InnovatorServerException("Either item or item type id parameter should be passed.");
        }

        var dataAccessLayer = new DataAccessLayer(innovator);
        var gvdList = dataAccessLayer.GetValidGraphViewDefinitions(itemOrItemTypeId);

        var docElem = Soap.MakeBordersImplementation(outDom);
        docElem.AppendChild(outDom.ImportNode(gvdList.dom.DocumentElement, true));
    }
}
