/*
 * Derives the naming and interface data needed to generate and compile a server method's C# class.
 * GetAssemblyInfo validates the method type and sanitizes the method name. It builds namespace,
 * class and type names from the name, version and checksum, and makes the assembly name unique per
 * call with a new id. GetMethodInterface maps each event kind to the interface and event-argument
 * class names, as text, that the generated source uses; HasMethodInterface reuses it as a
 * membership test.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MethodInvocation
{
    internal class ServerMethodInfoProvider : IServerMethodInfoProvider
    {
        /// <summary>
        /// Stored in MethodName, which SourceCodeBuilder substitutes for $(fncname).
        /// MethodExecutionFactory looks up the same literal.
        /// </summary>
        internal const string DefaultMethodName = "FNCMethod";

        private readonly IDatabase _database;
        private readonly IGuidModule _guid;
        
        /// <summary>
        /// The database supplies the database name and the guid module supplies the per-call id;
        /// both are used only in the assembly name.
        /// </summary>
        public ServerMethodInfoProvider(IDatabase database, IGuidModule guid)
        {
            _database = database;
            _guid = guid;
        }

        /// <summary>
        /// A new id is drawn on every call, so two calls for the same method version give different
        /// assembly names while the namespace and class names stay the same.
        /// </summary>
        public ServerMethodAssemblyInfo GetAssemblyInfo(CacheMethodInfo method, EventSpecificData eventSpecificData)
        {
            CompilableServerMethodType methodType;

            // Method types that are not compilable are refused here, before any names are built.
            if(!CompilableServerMethodTypeParser.TryParse(method.MethodType, out methodType))
            {
                throw new NotSupportedException("Method type not supported: " + method.MethodType);
            }
            
            // The code passes through unchanged; SourceCodeBuilder rewrites it later.
            string methodCode = method.MethodCode;
            
            //Method names and package/class names should comply with the C# syntax
            string methodName = Regex.Replace(method.Name, @"[^\w]", "_");
            // For example, name "My Method-1", version 3 and checksum "ab.c" give methodName
            // "My_Method_1" and baseName "My_Method_1_3_ab_c". This second Replace catches
            // non-word characters in the version and checksum; \w keeps Unicode letters, digits
            // and underscore.
            string baseName = Regex.Replace(String.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}", methodName, method.Version, method.CheckSum), @"[^\w]", "_");
            // The prefixes make both names start with a letter even when the method name starts
            // with a digit, e.g. "PKG_1st_2_x".
            string namespaceName = "PKG_" + baseName;
            string className = "CLS_" + baseName;
            // The fully qualified class name, e.g.
            // "PKG_My_Method_1_3_ab_c.CLS_My_Method_1_3_ab_c".
            string typeName = namespaceName + "." + className;

            //Assembly name guarantees that:
            // - the same assembly won't be loaded twice
            // - method version is encoded in the name
            string assemblyName = String.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", Assembly.GetExecutingAssembly().GetName().Version, _database.DatabaseName, methodName, _guid.NewId());

            // This is true for every kind except None. The call below throws
            // ArgumentOutOfRangeException for kinds without an interface, so such kinds never
            // yield assembly info.
            var hasEventSpecificData = eventSpecificData != EventSpecificData.None;
            (string interfaceName, string eventDataClassName) = GetMethodInterface(eventSpecificData);

            // MethodId keeps the original, unsanitized name, while the naming fields hold the
            // sanitized forms. SourceCodeBuilder passes MethodId to the code rewrite and the rest
            // into the template.
            return new ServerMethodAssemblyInfo
            {
                AssemblyName = assemblyName,
                ClassName = className,
                MethodId = method.Name,
                MethodName = DefaultMethodName,
                NamespaceName = namespaceName,
                TypeName = typeName,
                MethodType = methodType,
                EventDataClassName = eventDataClassName,
                InterfaceName = interfaceName,
                MethodCode = methodCode,
                HasEventSpecificData = hasEventSpecificData
            };
        }


        /// <summary>
        /// Whether GetMethodInterface has an interface for the kind; the other kinds (NullData,
        /// OnLock, ...) give a method no event data.
        /// </summary>
        internal static bool HasMethodInterface(EventSpecificData eventSpecificData)
        {
            // Probes by calling GetMethodInterface and treating its ArgumentOutOfRangeException as
            // no interface, so the set of accepted kinds is defined in one place.
            try
            {
                GetMethodInterface(eventSpecificData);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns fully qualified names as text for the generated source. It covers the same 33
        /// kinds as MethodExecutionFactory's switch, which casts to the matching interface types; a
        /// kind added to one switch needs the matching entry in the other, or the generated class
        /// and the compiled call disagree.
        /// </summary>
        internal static (string interfaceName, string eventDataClassName) GetMethodInterface(EventSpecificData eventSpecificData)
        {
            //Note: there is no any way to make a C#-method call dynamic (a call by method name) without reflection, and we do not want to use reflection
            switch (eventSpecificData)
            {
                case EventSpecificData.None:
                    // None gives an empty event data class name, which SourceCodeBuilder
                    // substitutes for $(EventDataClass).
                    return (InterfaceName: "Aras.Server.Core.IInnovatorServerMethod", EventDataClassName: string.Empty);
                case EventSpecificData.SuccessfulLogin:
                    return (InterfaceName: "Aras.Server.Core.IOnSuccessfulLoginInnovatorServerMethod",
                        EventDataClassName: "Aras.Server.Core.SuccessfulLoginEventArgs");
                case EventSpecificData.FailedLogin:
                    return (InterfaceName: "Aras.Server.Core.IOnFailedLoginInnovatorServerMethod",
                        EventDataClassName: "Aras.Server.Core.FailedLoginEventArgs");
                case EventSpecificData.Logout:
                    return (InterfaceName: "Aras.Server.Core.IOnLogoutInnovatorServerMethod",
                        EventDataClassName: "Aras.Server.Core.LogoutEventArgs");
                case EventSpecificData.OnAfterVersion:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterVersionServerMethod",
                        EventDataClassName: "Aras.Server.Core.AfterVersionEventArgs");
                // The workflow kinds, OnActivate through OnVote, use the Aras.Workflow namespace;
                // all other kinds use Aras.Server.Core.
                case EventSpecificData.OnActivate:
                    return (InterfaceName: "Aras.Workflow.IOnActivateServerMethod",
                        EventDataClassName: "Aras.Workflow.OnActivateEventArgs");
                case EventSpecificData.OnAssign:
                    return (InterfaceName: "Aras.Workflow.IOnAssignServerMethod",
                        EventDataClassName: "Aras.Workflow.OnAssignEventArgs");
                case EventSpecificData.OnClose:
                    return (InterfaceName: "Aras.Workflow.IOnCloseServerMethod",
                        EventDataClassName: "Aras.Workflow.OnCloseEventArgs");
                case EventSpecificData.OnDelegate:
                    return (InterfaceName: "Aras.Workflow.IOnDelegateServerMethod",
                        EventDataClassName: "Aras.Workflow.OnDelegateEventArgs");
                case EventSpecificData.OnDue:
                    return (InterfaceName: "Aras.Workflow.IOnDueServerMethod",
                        EventDataClassName: "Aras.Workflow.OnDueEventArgs");
                case EventSpecificData.OnEscalate:
                    return (InterfaceName: "Aras.Workflow.IOnEscalateServerMethod",
                        EventDataClassName: "Aras.Workflow.OnEscalateEventArgs");
                case EventSpecificData.OnRefuse:
                    return (InterfaceName: "Aras.Workflow.IOnRefuseServerMethod",
                        EventDataClassName: "Aras.Workflow.OnRefuseEventArgs");
                case EventSpecificData.OnRemind:
                    return (InterfaceName: "Aras.Workflow.IOnRemindServerMethod",
                        EventDataClassName: "Aras.Workflow.OnRemindEventArgs");
                case EventSpecificData.OnVote:
                    return (InterfaceName: "Aras.Workflow.IOnVoteServerMethod",
                        EventDataClassName: "Aras.Workflow.OnVoteEventArgs");
                // From OnGet on come the item lifecycle and sync kinds. Their order differs from
                // MethodExecutionFactory's switch (OnAfterCopy comes before OnBeforeUpdate), which
                // has no effect on lookup.
                case EventSpecificData.OnGet:
                    return (InterfaceName: "Aras.Server.Core.IOnGetServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnGetEventArgs");
                case EventSpecificData.OnAfterAdd:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterAddServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterAddEventArgs");
                case EventSpecificData.OnAfterCopy:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterCopyServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterCopyEventArgs");
                case EventSpecificData.OnBeforeUpdate:
                    return (InterfaceName: "Aras.Server.Core.IOnBeforeUpdateServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnBeforeUpdateEventArgs");
                case EventSpecificData.OnAfterUpdate:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterUpdateServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterUpdateEventArgs");
                case EventSpecificData.OnBeforeDelete:
                    return (InterfaceName: "Aras.Server.Core.IOnBeforeDeleteServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnBeforeDeleteEventArgs");
                case EventSpecificData.OnAfterDelete:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterDeleteServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterDeleteEventArgs");
                case EventSpecificData.OnDelete:
                    return (InterfaceName: "Aras.Server.Core.IOnDeleteServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnDeleteEventArgs");
                case EventSpecificData.OnUpdate:
                    return (InterfaceName: "Aras.Server.Core.IOnUpdateServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnUpdateEventArgs");
                case EventSpecificData.OnBeforePromote:
                    return (InterfaceName: "Aras.Server.Core.IOnBeforePromoteServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnBeforePromoteEventArgs");
                case EventSpecificData.OnPromote:
                    return (InterfaceName: "Aras.Server.Core.IOnPromoteServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnPromoteEventArgs");
                case EventSpecificData.OnAfterPromote:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterPromoteServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterPromoteEventArgs");
                case EventSpecificData.OnAfterResetLifecycle:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterResetLifecycleServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterResetLifecycleEventArgs");
                case EventSpecificData.OnAdd:
                    return (InterfaceName: "Aras.Server.Core.IOnAddServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAddEventArgs");
                case EventSpecificData.OnAfterSyncAdd:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterSyncAddServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterSyncAddEventArgs");
                case EventSpecificData.OnBeforeSyncUpdate:
                    return (InterfaceName: "Aras.Server.Core.IOnBeforeSyncUpdateServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnBeforeSyncUpdateEventArgs");
                case EventSpecificData.OnAfterSyncUpdate:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterSyncUpdateServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterSyncUpdateEventArgs");
                case EventSpecificData.OnBeforeSyncPurge:
                    return (InterfaceName: "Aras.Server.Core.IOnBeforeSyncPurgeServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnBeforeSyncPurgeEventArgs");
                case EventSpecificData.OnAfterSyncPurge:
                    return (InterfaceName: "Aras.Server.Core.IOnAfterSyncPurgeServerMethod",
                        EventDataClassName: "Aras.Server.Core.OnAfterSyncPurgeEventArgs");
                default:
                    // Kinds with no entry end here, and HasMethodInterface depends on exactly this
                    // exception type.
                    throw new ArgumentOutOfRangeException(nameof(eventSpecificData));
            }
        }
    }
}
