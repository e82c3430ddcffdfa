/*
 * Turns an implementation query string into a QueryDefinition object.
 */
using Aras.QueryBuilder;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IImplementationQueryParser
    {
        QueryDefinition Parse(string implementationQuery);
    }
}
