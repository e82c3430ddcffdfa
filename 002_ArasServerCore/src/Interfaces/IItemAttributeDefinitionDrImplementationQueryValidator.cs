using System.Collections.Generic;
using Aras.QueryBuilder;

namespace Aras.Server.Core.Interfaces
{
    /// <summary>
    /// Represent a contract that describes the validation  of implementation query for <see cref="PropertyType"/> ItemType.
    /// </summary>
    internal interface IItemAttributeDefinitionDrImplementationQueryValidator
    {
        /// <summary>
        /// Retrieve ids of the Attribute Definitions that should be updated.
        /// </summary>
        /// <param name="queryDefinition">Result of parsing <see cref="PropertyType.implementation_query"/> query.</param>
        /// <returns>IReadOnlyCollection{string}</returns>
        IReadOnlyCollection<string> Validate(QueryDefinition queryDefinition);
    }
}
