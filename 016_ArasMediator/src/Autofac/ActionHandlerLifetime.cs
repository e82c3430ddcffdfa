namespace Aras.Mediator.Autofac
{
    /// <summary>
    /// How long a handler instance lives once the container has built it.
    /// </summary>
    public enum ActionHandlerLifetime
    {
        /// <summary>
        /// A new handler for every action processed. Handlers without ActionHandlerLifetimeAttribute
        /// get this one.
        /// </summary>
        InstancePerDependency,

        /// <summary>
        /// One handler for each lifetime scope, shared by every action processed in that scope.
        /// </summary>
        InstancePerLifetimeScope,
    }
}
