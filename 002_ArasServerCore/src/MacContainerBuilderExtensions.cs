/*
 * Registers with an Autofac ContainerBuilder the types that parse, validate and evaluate Mac
 * policy conditions and item attribute definitions. It also registers the SQL queries that find
 * policies and read user and item properties. Most types are mapped to one interface. A few get
 * constructor arguments built in place by ResolvedParameter, which matches a parameter by its
 * exact type and creates the value from other resolved services. None sets a lifetime, so
 * Autofac's default of a new instance per resolve applies. The method must run on the builder
 * before Build for these services to resolve.
 */
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.FetchPermissions;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.Mandatory.Validation;
using Aras.Server.Core.InternalMethods.AccessControl.Mandatory;
using Autofac;
using Autofac.Core;

namespace Aras.Server.Core
{
    internal static class MacContainerBuilderExtensions
    {
        internal static void RegisterMacDependencies(this ContainerBuilder containerBuilder)
        {
            containerBuilder
                .RegisterType<AttrDefinitionQueryDepthLimitProvider>()
                .As<IAttrDefinitionQueryDepthLimitProvider>();
            containerBuilder
                .RegisterType<ItemAttributeDefinitionDrImplementationQueryValidator>()
                .As<IItemAttributeDefinitionDrImplementationQueryValidator>();
            // Registered without As, so it resolves only by its concrete type. Its
            // IImplementationQueryParser is a new ImplementationQueryParser over a fresh Innovator
            // and a MacPolicyPropertiesProvider built from the property, IXProperties and
            // permission caches.
            containerBuilder
                .RegisterType<AttributeDefinitionValidation>()
                .WithParameter(new ResolvedParameter(
                    (pi, ctx) => pi.ParameterType == typeof(IImplementationQueryParser),
                    (pi, ctx)
                        => new ImplementationQueryParser(
                            new Innovator(ctx.Resolve<IServerConnection>()),
                            new MacPolicyPropertiesProvider(
                                ctx.Resolve<ICacheProperties>(),
                                ctx.Resolve<IXProperties>(),
                                ctx.Resolve<ICachePermissions>())
                        )
                ));
            // The two policy queries share the result type but are told apart by context type, so
            // each context resolves its own SQL implementation.
            containerBuilder.RegisterType<SqlFindMacPoliciesByStateQuery>()
                .As<IQuery<FindMacPoliciesByStateContext,
                    IReadOnlyCollection<MacPolicy>>>();
            containerBuilder.RegisterType<SqlFindActiveMacPoliciesWithDiscoverAndGetConditionsQuery>()
                .As<IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext,
                    IReadOnlyCollection<MacPolicy>>>();
            containerBuilder.RegisterType<ItemPropertiesExpressionVisitorCreator>()
                .As<IItemPropertiesExpressionVisitorCreator>();
            containerBuilder.RegisterType<MacPolicyPropertiesCollector>()
                .As<IMacPolicyPropertiesCollector>();
            containerBuilder.RegisterType<MacCsharpExpressionVisitorCreator>().As<IMacCsharpExpressionVisitorCreator>();
            containerBuilder.RegisterType<MacPolicyLambdasCollector>().As<IMacPolicyLambdasCollector>();
            // Innovator is not registered as a service here, so a constructor that takes one gets
            // a new instance wrapping the resolved IServerConnection; parameters of other types
            // resolve normally.
            containerBuilder
                .RegisterType<MacConditionParser>()
                .As<IMacConditionParser>()
                .WithParameter(new ResolvedParameter(
                    (pi, ctx) => pi.ParameterType == typeof(Innovator),
                    (pi, ctx) => new Innovator(ctx.Resolve<IServerConnection>())
                ));
            // This query and the two registered after the generator share the nested dictionary
            // result type; only the context type selects which one resolves.
            containerBuilder.RegisterType<MacCurrentUserPropertiesQuery>()
                .As<IQuery<MacCurrentUserPropertiesQueryContext,
                    IReadOnlyDictionary<string,
                        IReadOnlyDictionary<string, object>>>>();

            // Three constructor arguments are matched by exact parameter type: the
            // derived-relationship SQL generator, an Innovator and a query-definition parser. Here
            // the parser over the MacPolicyPropertiesProvider sets
            // EnableQueryItemsXPathOnQueryItemProcessing to true. The one given to
            // AttributeDefinitionValidation keeps its default.
            containerBuilder.RegisterType<UserIdItemIdItemAttributeSqlGenerator>()
                .As<IUserIdItemIdItemAttributeSqlGenerator>()
                .WithParameter(new ResolvedParameter(
                   (pi, ctx) => pi.ParameterType == typeof(DerivedRelationshipSqlGenerator),
                   (pi, ctx)
                   => new DerivedRelationshipSqlGenerator(ctx.Resolve<ICacheItemType>(), ctx.Resolve<ICacheProperties>(), ctx.Resolve<IErrorLookup>())
                ))
                .WithParameter(new ResolvedParameter(
                    (pi, ctx) => pi.ParameterType == typeof(Innovator),
                    (pi, ctx) => new Innovator(ctx.Resolve<IServerConnection>())
                ))
                .WithParameter(
                    new ResolvedParameter(
                        (pi, ctx) => pi.ParameterType == typeof(QueryDefinitionParser),
                        (pi, ctx) => new QueryDefinitionParser(new MacPolicyPropertiesProvider(ctx.Resolve<ICacheProperties>(), ctx.Resolve<IXProperties>(), ctx.Resolve<ICachePermissions>()))
                        {
                            EnableQueryItemsXPathOnQueryItemProcessing = true,
                        }
                    ));

            containerBuilder.RegisterType<MacCurrentUserItemAttributesQuery>()
                .As<IQuery<MacCurrentUserItemAttributesQueryContext,
                    IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>>();

            containerBuilder.RegisterType<MacCurrentItemAttributesQuery>()
                .As<IQuery<MacCurrentItemAttributesQueryContext,
                    IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>>();
            // Resolves for HasUserVisibilityPolicyAccessContext and returns sets of strings keyed
            // by string.
            containerBuilder.RegisterType<SqlHasUserVisibilityPolicyAccessQuery>()
                .As<IQuery<HasUserVisibilityPolicyAccessContext,
                    IDictionary<string, ISet<string>>>>();
            // Registered as its concrete type only, so consumers must request the visitor class
            // itself rather than an interface.
            containerBuilder.RegisterType<ValidateCSharpSupportedMacConditionEntitiesVisitor>();
            containerBuilder.RegisterType<XPropertyExpressionHandler>().As<IXPropertyExpressionHandler>();
            containerBuilder.RegisterType<ExpressionTypeConverter>().As<IExpressionTypeConverter>();
            containerBuilder.RegisterType<CSharpMethodCallExpressionGenerator>().As<ICSharpMethodCallExpressionGenerator>();
            containerBuilder.RegisterType<QueryItemToItemTypeConverter>().As<IQueryItemToItemTypeConverter>();
        }
    }
}
