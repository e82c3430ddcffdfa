/*
 * Registers the property data-source lookup services with Autofac, each as one instance per
 * lifetime scope. The top-level service depends on the Get query, which depends on the dispatching
 * item-type-ids query, which in turn picks between the standard and in-basket builders, and the
 * in-basket builder depends on the view existence checker. Fully qualified names are used because
 * the imported namespaces hold several classes named Query and Request.
 */
using Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get;
using Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get;
using Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket;
using Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.CheckViewExistence;
using Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Standard;
using Autofac;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo
{
    internal static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Call this while building the container so that resolving IPropertyDataSourceInfo can
        /// satisfy the whole chain registered below.
        /// </summary>
        internal static void RegisterPropertyDataSourceInfoDependencies(this ContainerBuilder containerBuilder)
        {
            // The dispatcher and its two strategies all expose IQuery with a string result and
            // differ only in request type, which is how each constructor receives the right one.
            containerBuilder.RegisterType<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Query>().As<IQuery<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Request, string>>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Standard.Query>().As<IQuery<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Standard.Request, string>>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.Query>().As<IQuery<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.Request, string>>().InstancePerLifetimeScope();

            containerBuilder.RegisterType<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get.Query>().As<IQuery<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get.Request, global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get.Response>>().InstancePerLifetimeScope();

            // Autofac fails to resolve this service if any registration it depends on is removed.
            containerBuilder.RegisterType<global::Aras.Server.Core.GetItem.PropertyDataSourceInfo.PropertyDataSourceInfo>().As<IPropertyDataSourceInfo>().InstancePerLifetimeScope();

            containerBuilder.RegisterType<ViewExistenceChecker>().As<IViewExistenceChecker>().InstancePerLifetimeScope();
        }
    }
}
