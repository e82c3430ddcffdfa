using System;

namespace Aras.Mediator.Autofac
{
    /// <summary>
    /// Sets the lifetime RegisterActionHandlers gives a handler class. Without an argument the
    /// handler is kept for its lifetime scope.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActionHandlerLifetimeAttribute : Attribute
    {
        public ActionHandlerLifetime Lifetime { get; }

        public ActionHandlerLifetimeAttribute(ActionHandlerLifetime lifetime = ActionHandlerLifetime.InstancePerLifetimeScope)
        {
            Lifetime = lifetime;
        }
    }
}
