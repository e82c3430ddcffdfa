/*
 * Contract for an action run against a context, returning nothing.
 */
namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal interface ICommand<in TContext>
    {
        void Execute(TContext context);
    }
}
