/*
 * Picks helper objects for an item-typed property by exact, case-sensitive name. current_state and
 * data_source get their own value setters, permission_id gets its own events class, and any other
 * name gets the general PropertyItemValueSetter or ItemPropertyInfoEvents.
 */
using System;

namespace Aras.Server.Core
{
    internal static class ItemPropertyInfoExtensions
    {
        internal static PropertyItemValueSetter GetPropertyItemValueSetterInstance(this ItemPropertyInfo propertyInfo)
        {
            var propertyName = propertyInfo.Name;
            if (string.Equals(propertyName, "current_state", StringComparison.Ordinal))
            {
                return new SystemPropertyCurrentStateValueSetter(propertyInfo);
            }
            else if (string.Equals(propertyName, "data_source", StringComparison.Ordinal))
            {
                return new SystemPropertyDataSourceValueSetter(propertyInfo);
            }
            return new PropertyItemValueSetter(propertyInfo);
        }

        internal static ItemPropertyInfoEvents GetEventsInstance(this ItemPropertyInfo propertyInfo)
        {
            if (string.Equals(propertyInfo.Name, "permission_id", StringComparison.Ordinal))
            {
                return new PermissionIdSystemPropertyInfoEvents();
            }

            // The parameterless constructor leaves PropertyInfo null, so the base OnCopy returns
            // true for these events.
            return new ItemPropertyInfoEvents();
        }
    }
}
