/*
 * Parses an implementation query string into a QueryDefinition.
 */
using Aras.QueryBuilder;

namespace Aras.Server.Core.Interfaces
{
    internal interface IImplementationQueryParser
    {
        QueryDefinition Parse(string implementationQuery);
    }
}
