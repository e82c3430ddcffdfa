/*
 * Registers the property data source info services with Autofac. These are four item type id
 * queries (general, regular, in basket, in basket poly source), the data source info query, its
 * facade, the view existence checker and the query data info factory. Each is bound to one
 * interface and shared within a lifetime scope, so resolving an interface twice in one scope gives
 * one instance.
 */
using Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo;

namespace Aras.Server.Core.GetItem.QueryDataInfo
{
    using Aras.Server.Core;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.AccessControl.Mandatory;
    using Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.PolySource;
    using Autofac;

    internal static class ContainerBuilderExtensions
    {
        internal static void RegisterPropertyDataSourceInfoDependencies(this ContainerBuilder containerBuilder)
        {
            // Each query is bound to IQuery closed over its own Request type, which is how callers
            // pick among the several classes all named Query.
            containerBuilder.RegisterType<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Query>()
                .As<IQuery<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Request, string>>()
                .InstancePerLifetimeScope();

            containerBuilder.RegisterType<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Regular.Query>()
                .As<IQuery<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Regular.Request, string>>()
                .InstancePerLifetimeScope();

            containerBuilder.RegisterType<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.Query>()
                .As<IQuery<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.Request, string>>()
                .InstancePerLifetimeScope();

            containerBuilder.RegisterType<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.PolySource.Query>()
                .As<IQuery<PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.PolySource.Request, string>>()
                .InstancePerLifetimeScope();

            containerBuilder.RegisterType<PropertyDataSourceInfo.Get.Query>()
                .As<IQuery<PropertyDataSourceInfo.Get.Request, PropertyDataSourceInfo.Get.Response>>()
                .InstancePerLifetimeScope();

            containerBuilder.RegisterType<PropertyDataSourceInfo.PropertyDataSourceInfo>()
                .As<IPropertyDataSourceInfo>()
                .InstancePerLifetimeScope();
            
            containerBuilder.RegisterType<ViewExistenceChecker>()
                .As<IViewExistenceChecker>()
                .InstancePerLifetimeScope();

            // The factory's constructor takes the IPropertyDataSourceInfo registered above, so
            // both registrations must be present in the same container.
            containerBuilder.RegisterType<QueryDataInfoFactory>()
                .As<IQueryDataInfoFactory>()
                .InstancePerLifetimeScope();
        }
    }
}
