using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Validation
{
	/// <summary>
	/// Collects every validation error for an item attribute definition instead of stopping at the
	/// first one: the implementation query of its derived relationship must pass the query
	/// validator, and the property it reads must have the type of its item attribute.
	/// </summary>
	internal class AttributeDefinitionValidator
	{
		private readonly ICacheProperties _cacheProperties;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICachePermissions _cachePermissions;
		private readonly IErrorLookup _errorLookup;
		private readonly IImplementationQueryParser _implementationQueryParser;
		private readonly IItemAttributeDefinitionDrImplementationQueryValidator _implementationQueryValidator;

		internal AttributeDefinitionValidator(
			ICacheProperties cacheProperties,
			ICacheItemType cacheItemType,
			ICachePermissions cachePermissions,
			IErrorLookup errorLookup,
			IImplementationQueryParser implementationQueryParser,
			IItemAttributeDefinitionDrImplementationQueryValidator implementationQueryValidator)
		{
			_cacheProperties = cacheProperties;
			_cacheItemType = cacheItemType;
			_cachePermissions = cachePermissions;
			_errorLookup = errorLookup;
			_implementationQueryParser = implementationQueryParser;
			_implementationQueryValidator = implementationQueryValidator;
		}

		internal IReadOnlyCollection<string> Validate(ItemAttributeDefinitionInfo attributeDefinition)
		{
			if (attributeDefinition == null)
			{
				throw new ArgumentNullException(nameof(attributeDefinition));
			}

			var queryDefinition = _implementationQueryParser.Parse(attributeDefinition.DerivedRelationshipInfo.ImplementationQuery);
			var errors = new List<string>(_implementationQueryValidator.Validate(queryDefinition));

			// The item attribute is found through the cached list; a definition whose attribute is
			// not there yet has no type to compare with.
			var itemAttribute = _cachePermissions.GetItemAttributes()
				.FirstOrDefault(attribute => attribute.AttributeDefinitions.Any(definition => string.Equals(definition.Id, attributeDefinition.Id, StringComparison.OrdinalIgnoreCase)));
			if (itemAttribute != null)
			{
				// The property type is read from the destination item type of the derived
				// relationship, as ItemAttributeValidator does.
				var propertyType = _cacheProperties.GetPropertyInfo(attributeDefinition.DerivedRelationshipInfo.DestinationItemTypeId, attributeDefinition.PropertyName).DataType;
				if (itemAttribute.Type != propertyType)
				{
					string sourceItemTypeName = _cacheItemType.GetItemType(CriteriaType.Id, attributeDefinition.DefinedOnItemTypeId).GetLabelForDisplay();
					errors.Add(_errorLookup.Lookup("ac_NoTypesEquality", sourceItemTypeName,
						DataTypesConverter.InnDataTypesToString(itemAttribute.Type),
						DataTypesConverter.InnDataTypesToString(propertyType)));
				}
			}

			return errors;
		}
	}
}
