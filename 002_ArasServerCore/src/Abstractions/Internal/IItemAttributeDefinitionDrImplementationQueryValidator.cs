/*
 * Validates a parsed QueryDefinition and returns the outcome as a read-only collection of strings.
 */
using System.Collections.Generic;
using Aras.QueryBuilder;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IItemAttributeDefinitionDrImplementationQueryValidator
    {
        IReadOnlyCollection<string> Validate(QueryDefinition queryDefinition);
    }
}
