/*
 * Runs a cached method after optional permission checks, keeping per-instance stacks of executing
 * method names and of nested no-check calls. Supported method types run the supplied delegate and
 * have their identity list restored afterwards. Internal methods are dispatched by type name. Any
 * other type leaves a fault in the output document instead of throwing. Each branch pops the
 * no-check stack at most once, matching the single conditional push at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MethodInvocation.MethodTemplates;

namespace Aras.Server.Core.MethodInvocation.MethodExecution
{
    internal class MethodEvaluatorImpl : IMethodEvaluatorImpl
    {
        private readonly ISecurityPermissions _securityPermissions;
        /// <summary>
        /// Holds the names of methods currently running through the delegate path, innermost on
        /// top.
        /// </summary>
        private readonly Stack<string> _methodExecutionStack = new Stack<string>();
        /// <summary>
        /// Its count is the nesting depth of calls made under no-check mode. The pushed values are
        /// only placeholders.
        /// </summary>
        private readonly Stack<int> _methodsWithNoCheckPermissionsModeStack = new Stack<int>();
        private readonly IMethodTemplateProvider _methodTemplateProvider;
        private readonly IErrorLookup _errorLookup;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly IInternalMethodsFactory _internalMethodsFactory;

        public MethodEvaluatorImpl(ISecurityPermissions securityPermissions, IMethodTemplateProvider methodTemplateProvider, IErrorLookup errorLookup,
            IServerEnvironment serverEnvironment, IInternalMethodsFactory internalMethodsFactory)
        {
            _securityPermissions = securityPermissions;
            _methodTemplateProvider = methodTemplateProvider;
            _errorLookup = errorLookup;
            _serverEnvironment = serverEnvironment;
            _internalMethodsFactory = internalMethodsFactory;
        }

        public void ExecuteMethodImplementation(CacheMethodInfo meth, XmlDocument inDom, XmlDocument outDom, object eventData, CheckPermissionsMode permissionsMode, Action doEvalAction)
        {
            // Once an outer call is no-check, each nested call also pushes. For example, an outer
            // NoCheck call gives depth 1 and a nested checked call gives depth 2, and each pops
            // only its own entry.
            if (permissionsMode == CheckPermissionsMode.NoCheck ||
                _methodsWithNoCheckPermissionsModeStack.Count > 0)
            {
                _methodsWithNoCheckPermissionsModeStack.Push(1);
            }

            // This is true only when neither this call nor any enclosing call is in no-check mode.
            if (!_methodsWithNoCheckPermissionsModeStack.Any())
            {
                // "SQL Process", matched by exact ordinal case, is permission-checked only when it
                // is top-level. When nested inside another executing method it skips the check.
                if (!string.Equals("SQL Process", meth.Name, StringComparison.Ordinal) || _methodExecutionStack.Count <= 0)
                {
                    CheckPermissions4MethodExecution(meth);
                }
            }

            // The output document is prepared before any branch runs, including the
            // unsupported-type fault path.
            Soap.MakeBordersImplementation(outDom);

            // execute
            var methType = meth.MethodType;
            if (_methodTemplateProvider.MethodTypeSupported(methType))
            {
                // The identities are copied before the call, so the finally block can restore them
                // whatever the method changes.
                IList<string> curIdentityList = null;
                if (_securityPermissions.IsDefined)
                    curIdentityList = _securityPermissions.CurrentUserIdentitiesList.ToList();

                // Pushed before the call, so nested "SQL Process" calls see a non-empty stack.
                _methodExecutionStack.Push(meth.Name);

                try
                {
                    doEvalAction();
                }
                catch (InnovatorDatabaseException dbEx)
                {
                    // A database exception the normalizer recognizes is swapped for its
                    // InnovatorException. Any other one is rethrown unchanged with its stack
                    // trace.
                    if (((IExceptionNormalizer)new ExceptionNormalizer(_errorLookup, _serverEnvironment.ServerConfig, _securityPermissions)).TryGetValidException(dbEx, out var innovatorException))
                    {
                        throw innovatorException;
                    }

                    throw;
                }
                finally
                {
                    _methodExecutionStack.Pop();

                    // Pops only when this call pushed, because the count is positive here exactly
                    // when the push at the top happened.
                    if (_methodsWithNoCheckPermissionsModeStack.Count > 0)
                    {
                        _methodsWithNoCheckPermissionsModeStack.Pop();
                    }

                    if (_securityPermissions.IsDefined)
                        _securityPermissions.SetIdentitiesList(curIdentityList);
                }
                return;
            }

            // Internal methods skip the execution-name stack and the identity restore, and only
            // balance the no-check stack.
            if (meth.IsInternalMethod)
            {
                try
                {
                    _internalMethodsFactory.GetMethodByTypeName(meth.MethodCode)
                        .Main(inDom, outDom, eventData);
                }
                finally
                {
                    if (_methodsWithNoCheckPermissionsModeStack.Count > 0)
                    {
                        _methodsWithNoCheckPermissionsModeStack.Pop();
                    }
                }
                return;
            }

            // The unsupported path has no finally, so it balances the no-check stack here before
            // writing the fault.
            if (_methodsWithNoCheckPermissionsModeStack.Count > 0)
            {
                _methodsWithNoCheckPermissionsModeStack.Pop();
            }

            var errDetail = _errorLookup.Lookup("ExecuteMethodByCacheXML_methodTypeNotSupported", methType, meth.Name);
            // The error is written into outDom as a general server fault, and the caller gets no
            // exception.
            Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errDetail);
        }

        private void CheckPermissions4MethodExecution(CacheMethodInfo method)
        {
            // Access is granted when the user's identities include ExecutionAllowedTo. Otherwise
            // the root identity is required, and failing both throws.
            var isAllow = _securityPermissions.IdentityListHasId(new[] { method.ExecutionAllowedTo });
            if (isAllow)
            {
                return;
            }

            var hasRootIdentity = _securityPermissions.UserHasRootIdentity();
            if (hasRootIdentity)
            {
                return;
            }

            throw new InnovatorServerException(
                FaultCodes.Aras_GeneralServerFault,
                "Insufficient permissions for method execution [" + method.Name + "]."
            );
        }
    }
}
