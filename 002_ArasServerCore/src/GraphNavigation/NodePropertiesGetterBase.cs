/*
 * Abstract contract that turns items, type properties and an item type into a dictionary of
 * property values.
 */
using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation
{
    public abstract class NodePropertiesGetterBase
    {
        public abstract IDictionary<string, string> GetPropertyValues(IList<Item> items,
            IReadOnlyList<TypeProperty> properties, ItemTypeInfo itemType);
    }
}
