/*
 * Checks a list of item type names against a configured set of forbidden names and returns the
 * matches. The result counts as valid only when nothing matched. The parameterless result
 * constructor gives a valid result with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.InternalMethods.DSS
{
	internal class NotSupportedItemTypesValidationResult
	{
		public bool IsValid { get; }
		public IReadOnlyCollection<string> NotSupportedItemTypes { get; }

		public NotSupportedItemTypesValidationResult()
		{
			IsValid = true;
			NotSupportedItemTypes = new List<string>();
		}

		public NotSupportedItemTypesValidationResult(IEnumerable<string> notSupportedItemTypes)
		{
			// Matches are materialised once into a list. Validity is decided from the same
			// sequence, so both come from the same names.
			IsValid = !notSupportedItemTypes.Any();
			NotSupportedItemTypes = notSupportedItemTypes.ToList();
		}
	}

	internal class NotSupportedItemTypesValidator : INotSupportedItemTypesValidator
	{
		private readonly IReadOnlyCollection<string> _notSupportedItemTypeNames;

		public NotSupportedItemTypesValidator(IReadOnlyCollection<string> notSupportedItemTypeNames)
		{
			_notSupportedItemTypeNames = notSupportedItemTypeNames
				?? throw new ArgumentNullException(nameof(notSupportedItemTypeNames));
		}

		public NotSupportedItemTypesValidationResult Validate(IEnumerable<string> itemTypeNames)
		{
			// The comparison ignores case, so "property" matches "Property". Each input name is
			// kept as given, so a repeated input yields repeated entries.
			var notSupportedItemTypeNames = itemTypeNames.Where(it => _notSupportedItemTypeNames.Contains(it, StringComparer.OrdinalIgnoreCase));
			return new NotSupportedItemTypesValidationResult(notSupportedItemTypeNames);
		}
	}
}
