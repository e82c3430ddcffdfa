/*
 * String constants for method code: ItemType names, property names, action names and one data type
 * value.
 */
namespace Aras.Server.Core
{
    internal static class MethodConstants
    {
        /// <summary>
        /// ItemType names are capitalized, unlike the lower-case property and action names below.
        /// </summary>
        public const string ItemTypeItemType = "ItemType";

        public const string ItemTypeProperty = "Property";

        public const string ItemTypeMorphae = "Morphae";

        /// <summary>
        /// Several values repeat ItemPropertyNames, e.g. id, keyed_name and related_id, so changing
        /// one set leaves the other unchanged.
        /// </summary>
        public const string PropertyId = "id";

        public const string PropertyDataType = "data_type";

        public const string PropertyIsRequired = "is_required";

        public const string PropertyKeyedName = "keyed_name";

        public const string PropertyLabel = "label";

        public const string PropertyName = "name";

        public const string PropertyRelatedId = "related_id";

        public const string PropertySourceId = "source_id";

        public const string PropertyServerEvent = "server_event";

        public const string PropertyClientEvent = "client_event";

        /// <summary>
        /// Action names include edit alongside get, add, update and delete.
        /// </summary>
        public const string ActionGet = "get";

        public const string ActionAdd = "add";

        public const string ActionUpdate = "update";

        public const string ActionDelete = "delete";

        public const string ActionEdit = "edit";

        public const string DataTypeDate = "date";
    }
}
