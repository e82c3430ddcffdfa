using System.Collections.Generic;

#nullable enable

namespace Aras.Server.Core
{
    /// <summary>
    /// Deletes package elements associated with specified ItemTypes 
    /// </summary>
    /// <param name="ItemTypesToDeleteIDs">Package element IDs to delete with their corresponding ItemtypeIDs</param> 
    internal sealed record DeletePackageElements(Dictionary<string, string> ItemTypesToDeleteIDs) : Aras.Mediator.IAction;
}
