/*
 * Contract for a query that reads a context and returns a result.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    internal interface IQuery<in TContext, out TResult>
    {
        TResult Ask(TContext context);
    }
}
