/*
 * Declares a parameterless mediator action whose handler returns a string.
 */
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.Properties
{
    internal sealed record GetXmlForSpecificPropertiesOfRelationshipItemType() : Aras.Mediator.IAction<string>;
}
