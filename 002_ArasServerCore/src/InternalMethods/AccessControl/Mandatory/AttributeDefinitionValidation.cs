/*
 * Validates an item attribute definition after it is added or updated. Main takes the item id from
 * the add or update event arguments, loads the stored definition by that id, and has
 * AttributeDefinitionValidator check it. If there are any errors, Main joins them into one
 * InnovatorServerException, one error per line, and throws it.
 */
using System.Linq;
using System.Xml;

using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.Mandatory.Validation;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.AccessControl.Mandatory
{
    class AttributeDefinitionValidation : IInternalMethod
    {
        private readonly AttributeDefinitionValidator _itemAttributeDefinitionValidator;
        private readonly IQuery<string, ItemAttributeDefinitionInfo> _findItemAttributeDefinitionByIdQuery;

        public AttributeDefinitionValidation(
            IErrorLookup errorLookup,
            IDatabase database,
            ICacheProperties cacheProperties,
            ICacheItemType cacheItemType,
            ICachePermissions cachePermissions,
            IImplementationQueryParser implementationQueryParser,
            IItemAttributeDefinitionDrImplementationQueryValidator implementationQueryValidator)
        {
            // The validator and the lookup query are built here from the constructor's services
            // rather than injected, so each instance of this method gets its own copies.
            _itemAttributeDefinitionValidator = new AttributeDefinitionValidator(
                cacheProperties, 
                cacheItemType,
                cachePermissions, 
                errorLookup, 
                implementationQueryParser,
                implementationQueryValidator);
            _findItemAttributeDefinitionByIdQuery = new FindItemAttributeDefinitionByIdQuery(database);
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // Event data of any other type, or null, leaves id null, and that null is passed to
            // the query unchanged.
            string id = (eventData as OnAfterAddEventArgs)?.Id ?? (eventData as OnAfterUpdateEventArgs)?.Id;

            ItemAttributeDefinitionInfo itemAttributeDefinition = _findItemAttributeDefinitionByIdQuery.Ask(id);

            var errors = _itemAttributeDefinitionValidator.Validate(itemAttributeDefinition);
            if (errors.Any())
            {
                // Errors are separated by CRLF, so two errors appear as two lines in one message.
                throw new InnovatorServerException(string.Join("\r\n", errors));
            }
        }
    }
}
