namespace Aras.Server.Core
{
    /// <summary>
    /// Which value a relationship type is looked up by: its own id, the id of the item type that
    /// holds its relationships, or its name.
    /// </summary>
    internal enum CriteriaForRelationshipType
    {
        Id,
        ItemTypeId,
        Name,
    }
}
