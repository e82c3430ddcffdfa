/*
 * Holds one content element type read by ContentTypeInfo: its ids, name, parent and default
 * permission, plus child lists of property types, binding types and allowed permissions. The
 * loader passes in empty lists and fills them afterwards by matching each child row's SOURCE_ID to
 * Id.
 */
namespace Aras.Server.Core
{
    using System.Collections.Generic;
    using Aras.Server.Core.Abstractions.Internal;
	using Aras.Mediator;
	
    internal class ContentElementType
    {
        /// <summary>
        /// Stays private and is reached only through GetGeneratedType.
        /// </summary>
        private readonly string _generatedTypeId;
		
        internal string Id { get; }

        internal string SourceId { get; }

        internal string Name { get; }

        /// <summary>
        /// Loaded with Convert.ToString, so a NULL PARENT arrives as an empty string.
        /// </summary>
        internal string ParentId { get; }

        internal string DefaultPermissionId { get; }

        internal List<ContentElementPropertyType> ContentElementPropertyTypes { get; }

        internal List<ContentElementBindingType> ContentElementBindingTypes { get; }

        internal List<ContentElementAllowedPermission> ContentElementAllowedPermissions { get; }

        public ContentElementType(
          string id,
          string sourceId,
          string name,
          string parentId,
          string generatedTypeId,
          string defaultPermissionId,
          List<ContentElementPropertyType> contentElementPropertyTypes,
          List<ContentElementBindingType> contentElementBindingTypes)
        {
            Id = id;
            Name = name;
            SourceId = sourceId;
            ParentId = parentId;
            DefaultPermissionId = defaultPermissionId;
            _generatedTypeId = generatedTypeId;

            ContentElementPropertyTypes = contentElementPropertyTypes;
            ContentElementBindingTypes = contentElementBindingTypes;
            // Always created here rather than passed in; ContentTypeInfo adds to it after
            // construction.
            ContentElementAllowedPermissions = new List<ContentElementAllowedPermission>();
        }

        /// <summary>
        /// Looks up the stored generated type id in the item type cache, by id.
        /// </summary>
        internal ItemTypeInfo GetGeneratedType(ICacheItemType cacheItemType)
        {
            return cacheItemType.GetItemType(CriteriaType.Id, _generatedTypeId);
        }
    }
}
