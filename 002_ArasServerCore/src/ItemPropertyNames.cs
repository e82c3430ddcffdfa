/*
 * String constants for item property names, mostly snake_case, such as created_by_id and
 * keyed_name.
 */
namespace Aras.Server.Core
{
    using System;

    internal static class ItemPropertyNames
    {
        internal const String Creator = "created_by_id";
        internal const String Manager = "managed_by_id";
        internal const String Owner = "owned_by_id";
        internal const String Team = "team_id";
        internal const String Permission = "permission_id";
        internal const String KeyedName = "keyed_name";
        internal const String Type = "type";
        internal const String State = "state";
        internal const String CurrentState = "current_state";
        /// <summary>
        /// A camelCase value, unlike the snake_case names around it.
        /// </summary>
        internal const String TypeId = "typeId";
        internal const string Id = "id";
        internal const string RelatedId = "related_id";
        /// <summary>
        /// The constant is named for the Identity item type, but its value is just is_alias.
        /// </summary>
        internal const string IsAliasOfIdentityItemType = "is_alias";
    }
}
