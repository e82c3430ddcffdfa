/*
 * Validates an item attribute after it is added or updated. The id from OnAfterAddEventArgs or
 * OnAfterUpdateEventArgs is used to load ItemAttributeInfo through FindItemAttributeByIdQuery, and
 * ItemAttributeValidator checks it. Any errors are thrown together as one
 * InnovatorServerException, one error per line.
 */
using System.Linq;
using System.Xml;

using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.Mandatory.Validation;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.AccessControl.Mandatory
{
    class ItemAttributeValidation : IInternalMethod
    {
        private readonly FindItemAttributeByIdQuery _itemAttributeQuery;
        private readonly ItemAttributeValidator _itemAttributeValidator;

        public ItemAttributeValidation(
            IErrorLookup errorLookup,
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties)
        {
            _itemAttributeQuery = new FindItemAttributeByIdQuery(database);
            _itemAttributeValidator = new ItemAttributeValidator(cacheProperties, errorLookup, cacheItemType);
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // When eventData is neither argument type, id is null and is passed to the query as it
            // is.
            string id = (eventData as OnAfterAddEventArgs)?.Id ?? (eventData as OnAfterUpdateEventArgs)?.Id;

            ItemAttributeInfo itemAttribute = _itemAttributeQuery.Ask(id);

            var errors = _itemAttributeValidator.Validate(itemAttribute);
            // An empty error collection means the attribute passed, and Main returns without
            // writing to outDom.
            if (errors.Any())
            {
                throw new InnovatorServerException(string.Join("\r\n", errors));
            }
        }
    }
}
