/*
 * Converts a cached PropertyInfo into the analysis PropertyDatabaseModel, copying its name,
 * translation flag and data type as they are.
 */
using Aras.Server.Core.ItemAnalysis;
using Aras.Server.ItemAnalysis;

namespace Aras.Server.Core
{
    internal static class PropertyDatabaseModelMapper
    {
        public static PropertyDatabaseModel Map(PropertyInfo property)
        {
            return new PropertyDatabaseModel(
                property.Name,
                property.IsTranslation,
                property.DataType
            );
        }
    }
}
