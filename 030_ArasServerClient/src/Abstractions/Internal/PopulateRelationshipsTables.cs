using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Client.Abstractions.Internal;

/// <summary>
/// Fills the relationship tables of the client's item form for the request item; the result goes
/// into OutDom.
/// </summary>
internal sealed record PopulateRelationshipsTables(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class PopulateRelationshipsTablesHandler : IActionHandler<PopulateRelationshipsTables>
{
    private readonly IGetItemGrid _getItemGrid;

    public PopulateRelationshipsTablesHandler(IGetItemGrid getItemGrid)
    {
        _getItemGrid = getItemGrid;
    }

    public void Invoke(PopulateRelationshipsTables action)
    {
        _getItemGrid.PopulateRelationshipsTables(action.InDom, action.OutDom);
    }
}
