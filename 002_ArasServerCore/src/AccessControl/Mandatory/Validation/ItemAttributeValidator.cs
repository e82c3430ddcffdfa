/*
 * Checks an item attribute and returns every problem found as localized messages; an empty
 * collection means no problems. It runs two checks in turn. First, each attribute definition's
 * real property type must equal the attribute's declared type. Second, the attribute name must not
 * match a property of the policy access item type. Item type labels and property data come from
 * the caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Validation
{
	internal class ItemAttributeValidator
	{

		/// <summary>
		/// Id of the item type whose property names an item attribute name must not repeat.
		/// </summary>
		private const string PolicyAccessItemTypeId = "D4E6378D54A3427F89BECDC52A0034D5";
		private readonly ICacheProperties _cacheProperties;
		private readonly ICacheItemType _cacheItemType;
		private readonly IErrorLookup _errorLookup;

		internal ItemAttributeValidator(
			ICacheProperties cacheProperties,
			IErrorLookup errorLookup,
			ICacheItemType cacheItemType)
		{
			_cacheItemType = cacheItemType;
			_errorLookup = errorLookup;
			_cacheProperties = cacheProperties;
		}

		/// <summary>
		/// Errors are collected rather than thrown, so one call reports every mismatch and the name
		/// clash together.
		/// </summary>
		internal IReadOnlyCollection<string> Validate(ItemAttributeInfo itemAttribute)
		{
			if (itemAttribute == null)
			{
				throw new ArgumentNullException("itemAttribute");
			}

			var errors = new List<string>();

			DoesItemAttributeTypeEqualAttributeDefinitionPropertyType(itemAttribute, errors);

			if (IsItemAttributeNameExistsInPolicyItemType(itemAttribute))
			{
				var error = _errorLookup.Lookup("ac_NameEqualsPolicyAccessItemProp");
				errors.Add(error);
			}

			return errors;
		}

		private void DoesItemAttributeTypeEqualAttributeDefinitionPropertyType(
			ItemAttributeInfo itemAttributeInfo,
			List<string> errors)
		{
			// Adds one error for each definition whose type differs, so two mismatching
			// definitions give two messages.
			foreach (var propertyInfo in itemAttributeInfo.AttributeDefinitions)
			{
				InnovatorDataType actualPropertyType = GetInnovatorDataTypeByAttributeDefinition(propertyInfo);
				if (itemAttributeInfo.Type != actualPropertyType)
				{
					// The message names the definition's source item type by its display label,
					// and shows the expected and actual types as strings.
					string sourceItemTypeName =
						_cacheItemType.GetItemType(CriteriaType.Id, propertyInfo.DefinedOnItemTypeId).GetLabelForDisplay();
					string error = _errorLookup.Lookup("ac_NoTypesEquality", sourceItemTypeName,
						DataTypesConverter.InnDataTypesToString(itemAttributeInfo.Type),
						DataTypesConverter.InnDataTypesToString(actualPropertyType));
					errors.Add(error);
				}
			}
		}

		private bool IsItemAttributeNameExistsInPolicyItemType(ItemAttributeInfo itemAttribute)
		{
			PropertiesList policyProps = _cacheProperties.GetPropertiesList(PolicyAccessItemTypeId);
			
			// With no properties cached for the policy item type, the name cannot clash.
			if (policyProps.Count == 0)
			{
				return false;
			}

			// The comparison ignores case, so an attribute "Name" clashes with a property "name".
			return policyProps.Any(propertyInfo => propertyInfo.Name.Equals(itemAttribute.Name, StringComparison.OrdinalIgnoreCase));
		}

		private InnovatorDataType GetInnovatorDataTypeByAttributeDefinition(
			ItemAttributeDefinitionInfo attributeDefinition)
		{
			// The type comes from the derived relationship's destination item type, not from
			// DefinedOnItemTypeId, and is looked up by the definition's property name.
			var derivedItemTypeId = attributeDefinition.DerivedRelationshipInfo.DestinationItemTypeId;
			return _cacheProperties.GetPropertyInfo(derivedItemTypeId, attributeDefinition.PropertyName).DataType;
		}
	}
}
