/*
 * Builds, for each event kind, a compiled delegate that invokes a loaded server method without
 * per-call reflection. The public switch maps the kind to the interface the method class
 * implements and, for every kind except None, to its event-argument type. The generic helpers turn
 * those into Type objects for the core builder, which assembles an expression tree that casts the
 * instance, reads the context's properties and calls FNCMethod, then compiles it. It covers the
 * same kinds as ServerMethodInfoProvider.GetMethodInterface, which names these interfaces as text
 * for the generated source.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Linq.Expressions;
using Aras.Server.Core;
using Aras.Workflow;

namespace Aras.Server.Core.MethodInvocation
{
    internal class MethodExecutionFactory : IMethodExecutionFactory
    {
        /// <summary>
        /// Kinds without a case throw ArgumentOutOfRangeException, just as GetMethodInterface does.
        /// A kind added there also needs a case here, or requests for it throw at this point.
        /// </summary>
        public Action<MethodExecutionContext> GetMethodExecutionLambda(EventSpecificData eventSpecificData)
        {
            switch (eventSpecificData)
            {
                // None gives the plain three-argument call with no event data.
                case EventSpecificData.None:
                    return GetMethodExecutionLambda<IInnovatorServerMethod>();
                case EventSpecificData.SuccessfulLogin:
                    return GetMethodExecutionLambda<IOnSuccessfulLoginInnovatorServerMethod,
                        SuccessfulLoginEventArgs>();
                case EventSpecificData.FailedLogin:
                    return GetMethodExecutionLambda<IOnFailedLoginInnovatorServerMethod, FailedLoginEventArgs>();
                case EventSpecificData.Logout:
                    return GetMethodExecutionLambda<IOnLogoutInnovatorServerMethod, LogoutEventArgs>();
                case EventSpecificData.OnAfterVersion:
                    return GetMethodExecutionLambda<IOnAfterVersionServerMethod, AfterVersionEventArgs>();
                case EventSpecificData.OnActivate:
                    return GetMethodExecutionLambda<IOnActivateServerMethod, OnActivateEventArgs>();
                case EventSpecificData.OnAssign:
                    return GetMethodExecutionLambda<IOnAssignServerMethod, OnAssignEventArgs>();
                case EventSpecificData.OnClose:
                    return GetMethodExecutionLambda<IOnCloseServerMethod, OnCloseEventArgs>();
                case EventSpecificData.OnDelegate:
                    return GetMethodExecutionLambda<IOnDelegateServerMethod, OnDelegateEventArgs>();
                case EventSpecificData.OnDue:
                    return GetMethodExecutionLambda<IOnDueServerMethod, OnDueEventArgs>();
                case EventSpecificData.OnEscalate:
                    return GetMethodExecutionLambda<IOnEscalateServerMethod, OnEscalateEventArgs>();
                case EventSpecificData.OnRefuse:
                    return GetMethodExecutionLambda<IOnRefuseServerMethod, OnRefuseEventArgs>();
                case EventSpecificData.OnRemind:
                    return GetMethodExecutionLambda<IOnRemindServerMethod, OnRemindEventArgs>();
                case EventSpecificData.OnVote:
                    return GetMethodExecutionLambda<IOnVoteServerMethod, OnVoteEventArgs>();
                case EventSpecificData.OnGet:
                    return GetMethodExecutionLambda<IOnGetServerMethod, OnGetEventArgs>();
                case EventSpecificData.OnAfterAdd:
                    return GetMethodExecutionLambda<IOnAfterAddServerMethod, OnAfterAddEventArgs>();
                case EventSpecificData.OnBeforeUpdate:
                    return GetMethodExecutionLambda<IOnBeforeUpdateServerMethod, OnBeforeUpdateEventArgs>();
                case EventSpecificData.OnAfterUpdate:
                    return GetMethodExecutionLambda<IOnAfterUpdateServerMethod, OnAfterUpdateEventArgs>();
                case EventSpecificData.OnAfterCopy:
                    return GetMethodExecutionLambda<IOnAfterCopyServerMethod, OnAfterCopyEventArgs>();
                case EventSpecificData.OnBeforeDelete:
                    return GetMethodExecutionLambda<IOnBeforeDeleteServerMethod, OnBeforeDeleteEventArgs>();
                case EventSpecificData.OnAfterDelete:
                    return GetMethodExecutionLambda<IOnAfterDeleteServerMethod, OnAfterDeleteEventArgs>();
                case EventSpecificData.OnDelete:
                    return GetMethodExecutionLambda<IOnDeleteServerMethod, OnDeleteEventArgs>();
                case EventSpecificData.OnUpdate:
                    return GetMethodExecutionLambda<IOnUpdateServerMethod, OnUpdateEventArgs>();
                case EventSpecificData.OnBeforePromote:
                    return GetMethodExecutionLambda<IOnBeforePromoteServerMethod, OnBeforePromoteEventArgs>();
                case EventSpecificData.OnPromote:
                    return GetMethodExecutionLambda<IOnPromoteServerMethod, OnPromoteEventArgs>();
                case EventSpecificData.OnAfterPromote:
                    return GetMethodExecutionLambda<IOnAfterPromoteServerMethod, OnAfterPromoteEventArgs>();
                case EventSpecificData.OnAfterResetLifecycle:
                    return GetMethodExecutionLambda<IOnAfterResetLifecycleServerMethod, OnAfterResetLifecycleEventArgs>();
                case EventSpecificData.OnAdd:
                    return GetMethodExecutionLambda<IOnAddServerMethod, OnAddEventArgs>();
                case EventSpecificData.OnAfterSyncAdd:
                    return GetMethodExecutionLambda<IOnAfterSyncAddServerMethod, OnAfterSyncAddEventArgs>();
                case EventSpecificData.OnBeforeSyncUpdate:
                    return GetMethodExecutionLambda<IOnBeforeSyncUpdateServerMethod, OnBeforeSyncUpdateEventArgs>();
                case EventSpecificData.OnAfterSyncUpdate:
                    return GetMethodExecutionLambda<IOnAfterSyncUpdateServerMethod, OnAfterSyncUpdateEventArgs>();
                case EventSpecificData.OnBeforeSyncPurge:
                    return GetMethodExecutionLambda<IOnBeforeSyncPurgeServerMethod, OnBeforeSyncPurgeEventArgs>();
                case EventSpecificData.OnAfterSyncPurge:
                    return GetMethodExecutionLambda<IOnAfterSyncPurgeServerMethod, OnAfterSyncPurgeEventArgs>();
                default:
                    throw new ArgumentOutOfRangeException(nameof(eventSpecificData));
            }
        }

        /// <summary>
        /// These generic shorthands let each switch arm name its types at compile time. Both
        /// forward to the Type-based builder.
        /// </summary>
        private static Action<MethodExecutionContext> GetMethodExecutionLambda<TInterface, TEventData>()
        {
            return GetMethodExecutionLambda(typeof(TInterface), typeof(TEventData));
        }

        private static Action<MethodExecutionContext> GetMethodExecutionLambda<TInterface>()
        {
            return GetMethodExecutionLambda(typeof(TInterface));
        }

        /// <summary>
        /// A null eventDataType selects the three-argument call (connection, in, out); otherwise
        /// event data goes third, before the output document. For example, OnGet yields the
        /// equivalent of ((IOnGetServerMethod)ctx.MethodInstance).FNCMethod(ctx.ServerConnection,
        /// ctx.InDom, (OnGetEventArgs)ctx.EventData, ctx.OutDom).
        /// </summary>
        private static Action<MethodExecutionContext> GetMethodExecutionLambda(Type interfaceType, Type eventDataType = null)
        {
            // This is the lambda's only parameter. Every other value is read from its properties
            // when the delegate runs, so one compiled delegate serves all method instances of the
            // kind.
            var executionContext = Expression.Parameter(typeof(MethodExecutionContext), "executionContext");
            var methodInstance = Expression.Property(executionContext, nameof(MethodExecutionContext.MethodInstance));
            var eventData = Expression.Property(executionContext, nameof(MethodExecutionContext.EventData));
            var inDom = Expression.Property(executionContext, nameof(MethodExecutionContext.InDom));
            var outDom = Expression.Property(executionContext, nameof(MethodExecutionContext.OutDom));
            var serverConnection = Expression.Property(executionContext, nameof(MethodExecutionContext.ServerConnection));

            // The conversion runs when the delegate is invoked: an instance that does not
            // implement the interface makes the call throw InvalidCastException.
            var taretedObject = Expression.Convert(methodInstance, interfaceType);

            // The literal matches ServerMethodInfoProvider.DefaultMethodName. Type.GetMethod with
            // only a name expects a single public method of that name, so an overloaded FNCMethod
            // throws AmbiguousMatchException here.
            var methodName = interfaceType.GetMethod("FNCMethod");

            Expression[] arguments;
            if (eventDataType == null)
            {
                arguments = new Expression[]
                {
                    serverConnection,
                    inDom,
                    outDom
                };
            }
            else
            {
                // EventData is typed object on the context, so it is converted to the
                // event-argument type. A mismatched object fails with InvalidCastException at call
                // time.
                arguments = new Expression[]
                {
                    serverConnection,
                    inDom,
                    Expression.Convert(eventData, eventDataType),
                    outDom
                };
            }

            // Expression.Call checks the argument count and types against FNCMethod's parameters.
            // A signature that differs from this order therefore fails while the delegate is being
            // built, not when it runs.
            var call = Expression.Call(taretedObject, methodName, arguments);
            var lambda = Expression.Lambda<Action<MethodExecutionContext>>(call, executionContext);
            // CachedMethodExecutionFactory memoizes these results per kind, so when that wrapper
            // is used, compilation runs once per kind per wrapper instance.
            return lambda.Compile();
        }
    }
}
