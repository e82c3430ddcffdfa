/*
 * Registers with Autofac compiled factory delegates that build action records, keyed by the action
 * name and kind taken from attributes on each action type, either by scanning an assembly or for
 * one given type. For each attribute family a list of creator delegate types is tried, and one
 * applies when the action type has a public constructor whose parameter types equal that
 * delegate's Invoke parameters in order. Handler classes carrying the same attributes are
 * registered separately under the same keys. With registerAttributes, as the SOAP family uses,
 * each attribute instance is also registered as TAttr.
 */
using System;
using System.Linq;
using System.Reflection;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using KeyedService = Autofac.Core.KeyedService;
using Autofac.Core.Registration;

namespace Aras.Server.Core;

internal static class ActionHandlingContainerBuilderExtensions
{
    /// <summary>
    /// Describes one creator delegate type and caches its Invoke parameter types, which are the
    /// exact constructor signature an action type must expose to be built through that delegate.
    /// </summary>
    private sealed class ActionCreatorInfo
    {
        internal Type CreatorType { get; }
        internal Type[] ConstructorParameters { get; }

        internal ActionCreatorInfo(Type creatorType)
        {
            CreatorType = creatorType;
            ConstructorParameters = GetParametersTypes(creatorType);
        }

        private static Type[] GetParametersTypes(Type delegateType)
        {
            ParameterInfo[] parameters = delegateType.GetMethod("Invoke")!.GetParameters();
            // Sorting by Position keeps declaration order, which both GetConstructor and the
            // compiled lambda rely on to line up arguments with constructor parameters.
            return parameters.OrderBy(p => p.Position).Select(p => p.ParameterType).ToArray();
        }
    }

    public static void RegisterItemActions(this ContainerBuilder containerBuilder, Assembly assembly)
    {
        // Both item shapes are tried for each action type; a type with constructors for both gets
        // two creators under the same key, one per delegate type.
        var creatorsInfo = new[]
        {
            new ActionCreatorInfo(typeof(ItemActionCreator)),
            new ActionCreatorInfo(typeof(ItemActionWithAdditionalInfoCreator)),
        };
        RegisterActionsCreators<ItemActionAttribute>(containerBuilder, assembly, creatorsInfo);

        var creatorsInfoForItemRels = new[]
        {
            new ActionCreatorInfo(typeof(ItemRelationshipActionCreator)),
        };
        RegisterActionsCreators<ItemRelationshipActionAttribute>(containerBuilder, assembly, creatorsInfoForItemRels);
        // Handler classes are registered under the same keys as the records; the factory uses a
        // handler only when no creator is keyed for the name.
        RegisterHandlerClasses<ItemActionAttribute, IActionHandler>(containerBuilder, assembly);
        RegisterHandlerClasses<ItemRelationshipActionAttribute, ApplyItem.IItemRelationshipActionHandler>(containerBuilder, assembly);
    }

    /// <summary>
    /// Actions written as a handler class instead of an IAction record are registered as THandler
    /// keyed by action name and kind; AutofacActionsFactory runs them when no creator is keyed for
    /// the name. With registerAttributes their attributes are registered too, so the registry knows them.
    /// </summary>
    private static void RegisterHandlerClasses<TAttr, THandler>(ContainerBuilder containerBuilder, Assembly assembly, bool registerAttributes = false)
        where TAttr : Attribute, INamedActionAttribute
        where THandler : notnull
    {
        // Every type assignable to THandler is scanned; one without TAttr registers nothing, and
        // one with several attributes is registered once per attribute key.
        foreach (Type handlerType in assembly.GetTypes().Where(t => typeof(THandler).IsAssignableFrom(t)))
        {
            foreach (var attribute in handlerType.GetCustomAttributes<TAttr>())
            {
                containerBuilder.RegisterType(handlerType)
                    .Keyed<THandler>(new ActionKey(attribute.ActionName, attribute.ActionType))
                    .InstancePerLifetimeScope();
                if (registerAttributes)
                {
                    containerBuilder.RegisterInstance(attribute).As<TAttr>();
                }
            }
        }
    }

    public static void RegisterSoapActions(this ContainerBuilder containerBuilder, Assembly assembly)
    {
        var creatorsInfo = new[]
        {
            new ActionCreatorInfo(typeof(SoapActionCreator)),
        };
        RegisterActionsCreators<SoapActionAttribute>(containerBuilder, assembly, creatorsInfo, registerAttributes: true);
        RegisterHandlerClasses<SoapActionAttribute, IActionHandler>(containerBuilder, assembly, registerAttributes: true);
    }

    /// <summary>
    /// Registers a single action type without scanning; because a creator is skipped when its key
    /// and delegate type are already registered, the first registration for a key is the one kept.
    /// </summary>
    public static void RegisterItemAction<TAction>(this ContainerBuilder containerBuilder) where TAction : IAction
    {
        var creatorsInfo = new[]
        {
            new ActionCreatorInfo(typeof(ItemActionCreator)),
            new ActionCreatorInfo(typeof(ItemActionWithAdditionalInfoCreator)),
        };
        RegisterActionCreator<ItemActionAttribute>(containerBuilder, typeof(TAction), creatorsInfo);
    }

    public static void RegisterItemRelationshipAction<TAction>(this ContainerBuilder containerBuilder) where TAction : IAction
    {
        var creatorsInfo = new[]
        {
            new ActionCreatorInfo(typeof(ItemRelationshipActionCreator)),
        };
        RegisterActionCreator<ItemRelationshipActionAttribute>(containerBuilder, typeof(TAction), creatorsInfo);
    }

    public static void RegisterSoapAction<TAction>(this ContainerBuilder containerBuilder) where TAction : IAction
    {
        var creatorsInfo = new[]
        {
            new ActionCreatorInfo(typeof(SoapActionCreator)),
        };
        RegisterActionCreator<SoapActionAttribute>(containerBuilder, typeof(TAction), creatorsInfo);
    }

    private static void RegisterActionsCreators<TAttr>(ContainerBuilder containerBuilder,
        Assembly assembly,
        ActionCreatorInfo[] creatorsMetadata,
        bool registerAttributes = false)
        where TAttr : Attribute, INamedActionAttribute
    {
        // Every IAction type in the assembly is visited, and those lacking TAttr return from
        // RegisterActionCreator without doing anything.
        foreach (Type actionType in assembly.GetTypes().Where(t => typeof(IAction).IsAssignableFrom(t)))
        {
            RegisterActionCreator<TAttr>(containerBuilder, actionType, creatorsMetadata, registerAttributes);
        }
    }

    private static void RegisterActionCreator<TAttr>(ContainerBuilder containerBuilder, Type actionType,
        ActionCreatorInfo[] creators,
        bool registerAttributes = false)
        where TAttr : Attribute, INamedActionAttribute
    {
        var attributes = actionType.GetCustomAttributes<TAttr>();
        // Types without TAttr are left out silently, so the exception below fires only for
        // attributed types whose constructors match none of the shapes.
        if (attributes.Any())
        {
            bool atLeastOneConstructorFound = false;
            foreach (var creatorInfo in creators)
            {
                // GetConstructor finds only a public instance constructor with exactly these
                // parameter types; a differing type, order or count gives null and this shape is
                // skipped.
                ConstructorInfo? constructor = actionType.GetConstructor(creatorInfo.ConstructorParameters);
                if (constructor is not null)
                {
                    atLeastOneConstructorFound = true;
                    // The delegate is compiled once per shape and shared by every attribute key of
                    // this type.
                    var creator = BuildActionCreator(constructor, creatorInfo);
                    foreach (var attribute in attributes)
                    {
                        var key = new ActionKey(attribute.ActionName, attribute.ActionType);
                        // OnlyIf keeps the first registration of a key and delegate type, so a
                        // second action with the same name and kind does not replace the earlier
                        // one.
                        containerBuilder
                            .RegisterInstance(creator)
                            .Keyed(key, creatorInfo.CreatorType)
                            .OnlyIf(reg => !reg.IsRegistered(new KeyedService(key, creatorInfo.CreatorType)));
                        if (registerAttributes)
                        {
                            containerBuilder.RegisterInstance(attribute).As<TAttr>();
                        }
                    }
                }
            }
            if (!atLeastOneConstructorFound)
            {
                throw new InvalidOperationException($"Type {actionType} contains no constructors supported by {typeof(TAttr).Name}");
            }
        }
    }

    /// <summary>
    /// Builds (p1, ..., pn) =&gt; new ActionType(p1, ..., pn) typed as the creator delegate and
    /// compiles it, so each later action creation is a plain delegate call with no reflection.
    /// </summary>
    private static Delegate BuildActionCreator(ConstructorInfo constructor, ActionCreatorInfo creatorInfo)
    {
        System.Linq.Expressions.ParameterExpression[] delegateParameters = creatorInfo.ConstructorParameters.Select(p => System.Linq.Expressions.Expression.Parameter(p)).ToArray();
        return System.Linq.Expressions.Expression.Lambda(creatorInfo.CreatorType, System.Linq.Expressions.Expression.New(constructor, delegateParameters), delegateParameters).Compile();
    }
}
