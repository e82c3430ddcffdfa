using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.AccessControl
{
    /// <summary>
    /// Generates the item attribute SQL for a user id and an item id; the mandatory access control visitors get it injected.
    /// </summary>
    internal interface IUserIdItemIdItemAttributeSqlGenerator
    {
        string Generate(ItemAttributeInfo itemAttribute, ItemTypeInfo itemType, CurrentEntityType currentEntityType);
    }
}
