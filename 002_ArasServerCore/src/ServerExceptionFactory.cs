/*
 * Turns an exception type into a built fault with localized text. Every overload funnels into the
 * five-argument Create. That overload compares the type against a fixed chain of known fault
 * classes and fetches the matching resource text through errLookup. It fills in item or property
 * details only for the types whose messages use them. An unlisted type throws ArgumentException
 * instead of returning null.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	internal static class ServerExceptionFactory
	{
		/// <summary>
		/// Resolves to the four-argument overload with null item details and null getItem. It
		/// therefore suits only the branches below that never read failedItem, such as the
		/// fixed-text ones.
		/// </summary>
		internal static InnovatorServerException Create(IErrorLookup errLookup, Type exceptionType)
		{
			return Create(errLookup, exceptionType, null, null);
		}

		/// <summary>
		/// Describes the failure as one property value of one item, then delegates to the main
		/// overload.
		/// </summary>
		internal static InnovatorServerException Create(IErrorLookup errLookup, Type exceptionType, string typeName, string itemId, PropertyInfo propertyInfo, string propertyValue, XmlElement item, Exception innerException, IGetItem getItem)
		{
			FailedPropertyDetails failedProperty = new FailedPropertyDetails(propertyInfo, propertyValue);
			// The item is always keyed by ID here, and the property details ride inside the item
			// details.
			FailedItemDetails failedItem = new FailedItemDetails(typeName, CriteriaType.Id, itemId, failedProperty, item);

			return Create(errLookup, exceptionType, failedItem, innerException, getItem);
		}

		/// <summary>
		/// Delegates with no inner exception; branches that pass innerException on receive null.
		/// </summary>
		internal static InnovatorServerException Create(IErrorLookup errLookup, Type exceptionType, FailedItemDetails failedItem, IGetItem getItem)
		{
			return Create(errLookup, exceptionType, failedItem, null, getItem);
		}

		/// <summary>
		/// The chain compares exact types, so a subclass of a listed fault falls through to the
		/// ArgumentException at the end.
		/// </summary>
		internal static InnovatorServerException Create(IErrorLookup errLookup, Type exceptionType, FailedItemDetails failedItem, Exception innerException, IGetItem getItem)
		{
            if (exceptionType == typeof(ActivityIsClonedAlreadyException))
            {
                // Fixed-text branches like this one ignore failedItem, innerException and getItem,
                // so null is fine for all three.
                return new ActivityIsClonedAlreadyException(errLookup.Lookup("Aras.Server.Core.ActivityIsClonedAlreadyException"));
            }
            else if (exceptionType == typeof(AttributeIdIsMissingException))
            {
                return new AttributeIdIsMissingException(errLookup.Lookup("Aras.Server.Core.AttributeIdIsMissingException"));
            }
            else if (exceptionType == typeof(NeitherTypeNorTypeIdIsSpecifiedException))
			{
			// Delegates to the type's own factory, which attaches failedItem as the details.
			return NeitherTypeNorTypeIdIsSpecifiedException.Create(errLookup, failedItem);
			}
            else if (exceptionType == typeof(PropertiesAreNotUniqueException))
            {
                // Uses the item's label in the message and falls back to its type when the label
                // is null or empty. For example, Label "" with Type "Document" gives "Document".
                string problem = failedItem.Label;
                if (string.IsNullOrEmpty(problem))
                {
                    problem = failedItem.Type;
                }
                // This branch reads failedItem and calls GetAllPropertiesAsString with getItem, so
                // it needs a non-null failedItem. The same holds for each later branch that reads
                // failedItem.
                return new PropertiesAreNotUniqueException(errLookup.Lookup("Aras.Server.Core.PropertiesAreNotUniqueException", problem, failedItem.Type, failedItem.GetAllPropertiesAsString(getItem)), failedItem, innerException);
            }
            else if (exceptionType == typeof(PropertyValueFormatException))
            {
                return new PropertyValueFormatException(errLookup.Lookup("Aras.Server.Core.PropertyValueFormatException", failedItem.GetAllPropertiesAsString(getItem), failedItem.Type), failedItem, innerException);
            }
            else if (exceptionType == typeof(PropertyValueOverflowException))
            {
                return new PropertyValueOverflowException(errLookup.Lookup("Aras.Server.Core.PropertyValueOverflowException", failedItem.GetAllPropertiesAsString(getItem), failedItem.Type), failedItem, innerException);
            }
            else if (exceptionType == typeof(TagItemIsNotFoundInRequestException))
            {
                return new TagItemIsNotFoundInRequestException(errLookup.Lookup("Aras.Server.Core.TagItemIsNotFoundInRequestException"));
            }
            else if (exceptionType == typeof(TagItemIsNotFoundInResponseException))
            {
                return new TagItemIsNotFoundInResponseException(errLookup.Lookup("Aras.Server.Core.TagItemIsNotFoundInResponseException"));
            }
            else if (exceptionType == typeof(PropertyValue4ClassificationIsInvalidException))
            {
                return new PropertyValue4ClassificationIsInvalidException(errLookup.Lookup("Aras.Server.Core.PropertyValue4ClassificationIsInvalidException", failedItem.GetAllPropertiesAsString(getItem)), failedItem);
            }
            else if (exceptionType == typeof(PermissionsNoCanAddFoundException))
            {
                // Only the item's type goes into the text; the full item is attached as details.
                return new PermissionsNoCanAddFoundException(errLookup.Lookup("Aras.Server.Core.PermissionsNoCanAddFoundException", failedItem.Type), failedItem);
            }
            else if (exceptionType == typeof(ClassificationCannotBeChangedException))
            {
                // Attaches the item details even though the message takes no format arguments.
                return new ClassificationCannotBeChangedException(errLookup.Lookup("Aras.Server.Core.ClassificationCannotBeChangedException"), failedItem);
            }
            else if (exceptionType == typeof(InvalidWhereClauseException))
            {
                // Passes the inner exception so InlineInnerExceptionMessage can append its message
                // to the looked-up text.
                return new InvalidWhereClauseException(errLookup.Lookup("Aras.Server.Core.InvalidWhereClauseException"), innerException);
            }
            else if (exceptionType == typeof(CryptographicException))
            {
                return new CryptographicException(errLookup.Lookup("Aras.Server.Core.CryptographicException"));
            }
            else if (exceptionType == typeof(VersionInfoContentException))
            {
                return new VersionInfoContentException(errLookup.Lookup("Aras.Server.Core.VersionInfoContentException"));
            }
            else if (exceptionType == typeof(InvalidSuperUserIdException))
            {
                // The resource key uses the capitalized "ID" spelling, matching this class's fault
                // code rather than its class name.
                return new InvalidSuperUserIdException(errLookup.Lookup("Aras.Server.Core.InvalidSuperUserIDException"));
            }
            else if (exceptionType == typeof(RevisionValueNotFoundException))
            {
                return new RevisionValueNotFoundException(errLookup.Lookup("Aras.Server.Core.RevisionValueNotFoundException"));
            }
            else if (exceptionType == typeof(CurrentStateIsNullException))
            {
                // Unlike every other key here, this one has no namespace-style prefix.
                return new CurrentStateIsNullException(errLookup.Lookup("PromoteItem_InternalErrorCurrentStateNull"));
            }
            else if (exceptionType == typeof(ItemTypeNotVersionableException))
            {
                return new ItemTypeNotVersionableException(errLookup.Lookup("Aras.Server.Core.ItemTypeNotVersionableException"));
            }
            else if (exceptionType == typeof(AmbiguousCriteriaException))
            {
                return new AmbiguousCriteriaException(errLookup.Lookup("Aras.Server.Core.AmbiguousCriteriaException"));
            }
                else if (exceptionType == typeof(MissingCriteriaException))
                {
                    return new MissingCriteriaException(errLookup.Lookup("Aras.Server.Core.MissingCriteriaException"));
                }
			else
			{
				// Raised for any type not listed above, so a new fault type needs its own branch
				// here to be creatable.
				throw new ArgumentException("Unknown exception type " + exceptionType, "exceptionType");
			}
		}
	}
}
