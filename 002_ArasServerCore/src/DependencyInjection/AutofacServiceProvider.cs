/*
 * Resolves services for the ASP.NET runtime. Inside a request it uses an Autofac lifetime scope
 * that is created on the first lookup, cached in the request's Items and disposed when the request
 * completes; outside a request it uses the root container. Unregistered types are constructed
 * directly by reflection.
 */
using System;
using System.Reflection;
using System.Web;
using Autofac;

namespace Aras.Server.Core.DependencyInjection
{
    internal class AutofacServiceProvider : IServiceProvider
    {
        private readonly ILifetimeScope _rootContainer;

        public AutofacServiceProvider(ILifetimeScope rootContainer)
        {
            _rootContainer = rootContainer;
        }

        public object GetService(Type serviceType)
        {
            ILifetimeScope lifetimeScope;
            var httpContext = ProvideHttpContext();
            if (httpContext != null)
            {
                // The Type object is the Items key, so every lookup within one request reuses the
                // same scope.
                lifetimeScope = (ILifetimeScope)httpContext.Items[typeof(ILifetimeScope)];
                if (lifetimeScope == null)
                {
                    lifetimeScope = _rootContainer.BeginLifetimeScope(Autofac.Core.Lifetime.MatchingScopeLifetimeTags.RequestLifetimeScopeTag);
                    httpContext.Items.Add(typeof(ILifetimeScope), lifetimeScope);
                    // The local disposer closes over this scope, so each request disposes only the
                    // scope it created.
                    httpContext.ApplicationInstance.RequestCompleted += Disposer;
                }
            }
            else
            {
                lifetimeScope = _rootContainer;
            }
            if (lifetimeScope.IsRegistered(serviceType))
            {
                return lifetimeScope.Resolve(serviceType);
            }
            // Calls a public or non-public parameterless constructor; a type without one makes
            // this throw.
            return Activator.CreateInstance(serviceType, BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, null, null);

            void Disposer(object sender, EventArgs args)
            {
                if (sender is HttpApplication app)
                {
                    // Unsubscribes first, so the handler does not fire again when this application
                    // instance serves later requests.
                    app.RequestCompleted -= Disposer;
                    lifetimeScope.Dispose();
                }
            }
        }

        internal virtual HttpContextBase ProvideHttpContext() => HttpContext.Current == null ? null : new HttpContextWrapper(HttpContext.Current);
    }
}
