/*
 * Action record carrying the ids of updated ItemTypes whose RelationshipType cache entries must be
 * cleared.
 */
using System.Collections.Generic;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal sealed record ExecuteItemTypeAfterUpdateEvent(
        IEnumerable<string> IdsToUpdate) : IAction
    {
    }
}
