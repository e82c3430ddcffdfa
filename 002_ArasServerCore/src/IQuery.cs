/*
 * Answers a context with a result; in and out make it contravariant and covariant.
 */
namespace Aras.Server.Core
{
    internal interface IQuery<in TContext, out TResult>
    {
        TResult Ask(TContext context);
    }
}
