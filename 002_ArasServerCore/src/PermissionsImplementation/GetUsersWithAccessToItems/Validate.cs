/*
 * Checks a GetUsersWithAccessToItemsContext before the query runs. The context must not be null,
 * PermissionType must be CanDiscover, ItemIds must not be null, and an item type id or name must
 * be given. Cache settings, when present, are checked by ValidateCacheSettings. Each failed check
 * throws, and a context that passes returns true.
 */
using System;

namespace Aras.Server.Core.PermissionsImplementation.GetUsersWithAccessToItems
{
    class Validate : IQuery<GetUsersWithAccessToItemsContext, bool>
    {
        private readonly ValidateCacheSettings _validateCacheSettings;

        public Validate(ValidateCacheSettings validateCacheSettings)
        {
            _validateCacheSettings = validateCacheSettings;
        }

        public bool Ask(GetUsersWithAccessToItemsContext context)
        {
            return ValidateContext(context);
        }

        private bool ValidateContext(GetUsersWithAccessToItemsContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Every other permission type, including the others that PermissionTypeConvert can
            // name, is rejected here.
            if (context.PermissionType != PermissionType.CanDiscover)
            {
                throw new ArgumentException($"GetUsersWithAccessToItems(): Invalid value for parameter 'PermissionType' = '{context.PermissionType}'");
            }

            // Only null is rejected; an empty ItemIds collection passes.
            if (context.ItemIds == null)
            {
                throw new ArgumentException("GetUsersWithAccessToItems(): parameter 'ItemIds' can not be NULL");
            }

            if (string.IsNullOrEmpty(context.ItemTypeId) && string.IsNullOrEmpty(context.ItemTypeName))
            {
                throw new ArgumentException("GetUsersWithAccessToItems(): Either 'ItemTypeId' or 'ItemTypeName' parameter is required");
            }

            // Null cache settings are allowed and skip the settings check.
            return context.CacheSettings == null || _validateCacheSettings.Ask(context.CacheSettings);
        }
    }
}
