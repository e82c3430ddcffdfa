/*
 * Picks the PropertyInfo subclass for a property descriptor. Five reserved names get dedicated
 * system types. Otherwise, a descriptor with no data source that is not extended gets the
 * empty-data-source type, and all others get the plain item type.
 */
namespace Aras.Server.Core
{
	internal static class ItemPropertyInfoCreator
	{
		internal static PropertyInfo CreateDependentOnName(
			PropertyInfoDescriptor descriptor)
		{
			var name = descriptor.Name;
			// Matching is ordinal and case-sensitive, so a name such as "ID" falls through to the
			// later checks.
			if (string.Equals(name, "permission_id", System.StringComparison.Ordinal))
				return new PermissionIdSystemPropertyInfo(descriptor);
			if (string.Equals(name, "config_id", System.StringComparison.Ordinal))
				return new ConfigIdSystemPropertyInfo(descriptor);
			if (string.Equals(name, "current_state", System.StringComparison.Ordinal))
				return new CurrentStateSystemPropertyInfo(descriptor);
			if (string.Equals(name, "data_source", System.StringComparison.Ordinal))
				return new DataSourceSystemPropertyInfo(descriptor);
			if (string.Equals(name, "id", System.StringComparison.Ordinal))
				return new IdSystemPropertyInfo(descriptor);
			if (string.IsNullOrEmpty(descriptor.DataSource) && !descriptor.IsExtended)
				return new ItemPropertyInfoEmptyDataSource(descriptor);
			return new ItemPropertyInfo(descriptor);
		}
	}
}
