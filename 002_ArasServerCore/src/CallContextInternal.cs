/*
 * Builds a per-call holder of server components. The constructor takes an Autofac lifetime scope
 * and rejects null, then Init resolves each component from that scope once and stores it in a
 * property with a private setter. Callers read components from these properties instead of
 * resolving them themselves, so they get whatever the scope's registrations handed out at
 * construction time. Two members depend on the resolved IInnovatorContext: Response is copied from
 * it once during Init, and Context is re-read from it on each access. Both are null when that
 * context is not an InnovatorContext.
 */
using System;
using Autofac;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Core.DBClasses.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.QueryBuilder;
using IAddItem = Aras.Server.Core.Abstractions.Internal.IAddItem;
using IExportImport = Aras.Server.Core.Abstractions.Internal.IExportImport;
using ISystemEventLogger = Aras.Server.Core.Abstractions.Internal.ISystemEventLogger;
using IEmail = Aras.Server.Core.Abstractions.Internal.IEmail;
using IApplyItem = Aras.Server.Core.Abstractions.Internal.IApplyItem;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;
using IWorkflow = Aras.Server.Core.Abstractions.Internal.IWorkflow;
using ITransaction = Aras.Server.Core.Abstractions.Internal.ITransaction;
using IVariables = Aras.Server.Core.Abstractions.Internal.IVariables;
using IPermissions = Aras.Server.Core.Abstractions.Internal.IPermissions;
using ILifecycle = Aras.Server.Core.Abstractions.Internal.ILifecycle;
using IGetItem = Aras.Server.Core.Abstractions.Internal.IGetItem;
using IGetItemGrid = Aras.Server.Core.Abstractions.Internal.IGetItemGrid;
using IUpdateItem = Aras.Server.Core.Abstractions.Internal.IUpdateItem;
using IPropertyValidator = Aras.Server.Core.Abstractions.Internal.IPropertyValidator;
using IServerEnvironment = Aras.Server.Core.Abstractions.Internal.IServerEnvironment;
using ITransformation = Aras.Server.Core.Abstractions.Internal.ITransformation;

namespace Aras.Server.Core
{
    /// <summary>
    /// Implements ICallContextInternal purely as property storage. There is no logic beyond
    /// construction, and no property can be reassigned from outside the class once Init has run.
    /// </summary>
    internal class CallContextInternal : ICallContextInternal
    {
        /// <summary>
        /// Resolution happens eagerly here. Autofac's Resolve throws when a requested service has
        /// no registration, so construction fails at once if any component is missing, and the
        /// exception leaves the constructor without returning an instance.
        /// </summary>
        public CallContextInternal(ILifetimeScope serviceProvider)
        {
            // Throws ArgumentNullException naming the parameter before any resolution is
            // attempted.
            serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            Init(serviceProvider);
        }

        /// <summary>
        /// Resolves each component in turn and assigns it to its property. Order matters only for
        /// Response, which reads ContextII and so has to come after ContextII is assigned; the
        /// other resolutions don't depend on one another within this method.
        /// </summary>
        private void Init(ILifetimeScope serviceProvider)
        {
            // ContextII is resolved first because the Response assignment below reads it.
            ContextII = serviceProvider.Resolve<IInnovatorContext>();
            SessionI18NProvider = serviceProvider.Resolve<ISessionI18nProvider>();
            FileSystem = serviceProvider.Resolve<IFileSystem>();
            ServerEnvironment = serviceProvider.Resolve<IServerEnvironment>();
            LoggerFactory = serviceProvider.Resolve<ILoggerFactory>();

            // Response is taken only from the concrete InnovatorContext. For any other
            // IInnovatorContext implementation it stays null, so callers must not assume a
            // response is available.
            if (ContextII is InnovatorContext innovatorContext)
            {
                Response = innovatorContext.HttpResponse;
            }

            Css = serviceProvider.Resolve<ICss>();
            Guid = serviceProvider.Resolve<IGuidModule>();
            LogonUserInfo = serviceProvider.Resolve<ILogonUserInfo>();

            SecurityPermissions = serviceProvider.Resolve<ISecurityPermissions>();

            // Resolved as the generic ILogger<CallContextInternal>, so entries are categorised
            // under this class's full type name, but stored in the non-generic ILogger property
            // ArasLogger. The ICoreLogger resolved below is a separate service kept in Logger.
            ArasLogger = serviceProvider.Resolve<ILogger<CallContextInternal>>();

            Logger = serviceProvider.Resolve<ICoreLogger>();

            FrameworkLicense = serviceProvider.Resolve<IFrameworkLicense>();

            LicenseManager = serviceProvider.Resolve<Aras.Server.Licensing.ILicenseManager>();

            AuthenticateInternal = serviceProvider.Resolve<IAuthenticateInternal>();

            ActionProcessor = serviceProvider.Resolve<Aras.Mediator.IActionProcessor>();

            SymmetricAlgorithms = serviceProvider.Resolve<Aras.Common.Cryptography.ISymmetricAlgorithms>();

            TemplateLoader = serviceProvider.Resolve<ITemplateLoader>();

            MessageWriter = serviceProvider.Resolve<ICoreMessageWriter>();

            DB = serviceProvider.Resolve<IDatabase>();

            ErrorLookup = serviceProvider.Resolve<IErrorLookup>();

            TransactionManager = serviceProvider.Resolve<ITransactionManager>();

            I18NHelper = serviceProvider.Resolve<II18NHelper>();

            PropertyValidator = serviceProvider.Resolve<IPropertyValidator>();

            // Two token-protected-function services are kept: the public API interface here and
            // the ITokenProtectedFunctions module on the next line. Each is resolved from the
            // scope on its own.
            TokenProtectedFunctions = serviceProvider.Resolve<ITokenProtectedFunctionsPublicAPI>();

            TokenProtectedFunctionsModule = serviceProvider.Resolve<ITokenProtectedFunctions>();

            RequestState = serviceProvider.Resolve<IContextState>();

            Sequence = serviceProvider.Resolve<ISequence>();

            ApplySql = serviceProvider.Resolve<IApplySql>();

            CacheRelationshipType = serviceProvider.Resolve<ICacheRelationshipType>();

            CacheItemType = serviceProvider.Resolve<ICacheItemType>();

            Cache = serviceProvider.Resolve<ICache>();

            CacheList = serviceProvider.Resolve<ICacheList>();

            CacheMethod = serviceProvider.Resolve<ICacheMethod>();

            CacheWorkflow = serviceProvider.Resolve<ICacheWorkflow>();

            CacheServerEvents = serviceProvider.Resolve<ICacheServerEvents>();

            CacheI18NHelper = serviceProvider.Resolve<ICacheI18NHelper>();

            CacheProperties = serviceProvider.Resolve<ICacheProperties>();

            CacheInnovatorVariables = serviceProvider.Resolve<ICacheInnovatorVariables>();

            CacheLifecycle = serviceProvider.Resolve<ICacheLifecycle>();

            CacheClientMethods = serviceProvider.Resolve<ICacheClientMethods>();

            CacheDates = serviceProvider.Resolve<ICacheDates>();

            CacheIdentity = serviceProvider.Resolve<ICacheIdentity>();

            // CacheStorage is resolved by the general Aras.Common.IStorage contract rather than by
            // a cache-specific interface, so whichever IStorage the scope registers is what this
            // property exposes.
            CacheStorage = serviceProvider.Resolve<Aras.Common.IStorage>();

            CacheXProperties = serviceProvider.Resolve<ICacheXProperties>();

            MethodEvaluator = serviceProvider.Resolve<IMethodEvaluator>();

            // The server connection comes from the same scope as every other component; none is
            // created here.
            IOMConnection = serviceProvider.Resolve<Aras.IOM.IServerConnection>();

            EnvironmentAttributeModule = serviceProvider.Resolve<IEnvironmentAttributeModuleInternal>();

            XProperties = serviceProvider.Resolve<IXProperties>();

            Variables = serviceProvider.Resolve<IVariables>();

            GetItem = serviceProvider.Resolve<IGetItem>();

            Identity = serviceProvider.Resolve<IIdentityModule>();

            DeleteItem = serviceProvider.Resolve<IDelete>();

            Permissions = serviceProvider.Resolve<IPermissions>();

            GetItemGrid = serviceProvider.Resolve<IGetItemGrid>();

            VaultServer = serviceProvider.Resolve<IVaultServer>();

            VaultTransaction = serviceProvider.Resolve<IVaultTransaction>();

            ApplyItem = serviceProvider.Resolve<IApplyItem>();

            AddItem = serviceProvider.Resolve<IAddItem>();

            InnovatorVariables = serviceProvider.Resolve<IInnovatorVariables>();

            LockUnlock = serviceProvider.Resolve<ILockUnlock>();

            UpdateItem = serviceProvider.Resolve<IUpdateItem>();

            LifeCycle = serviceProvider.Resolve<ILifecycle>();

            Transformation = serviceProvider.Resolve<ITransformation>();

            Email = serviceProvider.Resolve<IEmail>();

            Transaction = serviceProvider.Resolve<ITransaction>();

            QueueProcessingModule = serviceProvider.Resolve<IQueueProcessingModule>();

            SystemEventLogger = serviceProvider.Resolve<ISystemEventLogger>();

            Workflow = serviceProvider.Resolve<IWorkflow>();

            ChangeTracker = serviceProvider.Resolve<IChangeTracker>();

            ApplySoapAction = serviceProvider.Resolve<IApplySoapAction>();

            ExportImport = serviceProvider.Resolve<IExportImport>();

            QueryBuilder = serviceProvider.Resolve<IQueryBuilder>();

            IdentityListDbContainer = serviceProvider.Resolve<IGetIdentityListDb>();

            QueryDataInfoFactory = serviceProvider.Resolve<GetItem.QueryDataInfo.IQueryDataInfoFactory>();

            SoapActionNameTransformer = serviceProvider.Resolve<SoapActions.ISoapActionNameTransformer>();
        }


        #region Components


        /// <summary>
        /// Every property in this region except Context has a private setter and is assigned once
        /// in Init. Context is computed on each read.
        /// </summary>
        public ITransactionManager TransactionManager { get; private set; }


        public IContextState RequestState { get; private set; }


        /// <summary>
        /// Unlike Response, this is evaluated on every read. It casts ContextII to InnovatorContext
        /// and returns that context's HttpContext, or null when the cast fails.
        /// </summary>
        public HttpContext Context => (ContextII as InnovatorContext)?.HttpContext;


        public IInnovatorContext ContextII { get; private set; }

        /// <summary>
        /// Holds the value captured in Init. It is not refreshed if the context's HttpResponse
        /// changes later, and it stays null when ContextII is not an InnovatorContext.
        /// </summary>
        public HttpResponse Response { get; private set; }


        public ILifecycle LifeCycle { get; private set; }


        public IPermissions Permissions { get; private set; }


        public IEnvironmentAttributeModuleInternal EnvironmentAttributeModule { get; private set; }


        public IApplyItem ApplyItem { get; private set; }

        public IApplySoapAction ApplySoapAction { get; private set; }

        public IAuthenticateInternal AuthenticateInternal { get; private set; }

        public Aras.Mediator.IActionProcessor ActionProcessor { get; private set; }


        public IAddItem AddItem { get; private set; }


        public IDatabase DB { get; private set; }
        

        public IGetItem GetItem { get; private set; }


        public II18NHelper I18NHelper { get; private set; }


        public IVariables Variables { get; private set; }


        public IUpdateItem UpdateItem { get; private set; }


        public ITokenProtectedFunctionsPublicAPI TokenProtectedFunctions { get; private set; }

        public ITokenProtectedFunctions TokenProtectedFunctionsModule { get; private set; }


        public IDelete DeleteItem { get; private set; }


        public ILockUnlock LockUnlock { get; private set; }


        public ITransformation Transformation { get; private set; }


        public ITransaction Transaction { get; private set; }


        public IExportImport ExportImport { get; private set; }


        public IWorkflow Workflow { get; private set; }

        public IChangeTracker ChangeTracker { get; private set; }


        public IGetItemGrid GetItemGrid { get; private set; }


        public IEmail Email { get; private set; }


        public IErrorLookup ErrorLookup { get; private set; }

        public ICoreMessageWriter MessageWriter { get; private set; }


        public IQueueProcessingModule QueueProcessingModule { get; private set; }


        public IMethodEvaluator MethodEvaluator { get; private set; }


        public Aras.IOM.IServerConnection IOMConnection { get; private set; }


        public IFileSystem FileSystem { get; private set; }


        public IIdentityModule Identity { get; private set; }


        public ICss Css { get; private set; }


        public IVaultServer VaultServer { get; private set; }

        public IVaultTransaction VaultTransaction { get; private set; }


        public IGuidModule Guid { get; private set; }


        public IInnovatorVariables InnovatorVariables { get; private set; }


        public IServerEnvironment ServerEnvironment { get; private set; }


        public ISystemEventLogger SystemEventLogger { get; private set; }


        public IPropertyValidator PropertyValidator { get; private set; }


        public IXProperties XProperties { get; private set; }


        public IApplySql ApplySql { get; private set; }


        public ICache Cache { get; private set; }


        public ICacheProperties CacheProperties { get; private set; }


        public ICacheLifecycle CacheLifecycle { get; private set; }

        public ICacheClientMethods CacheClientMethods { get; private set; }

        public ICacheDates CacheDates { get; private set; }

        public ICacheIdentity CacheIdentity { get; private set; }

        public Aras.Common.IStorage CacheStorage { get; private set; }

        public ICacheXProperties CacheXProperties { get; private set; }


        public ICacheRelationshipType CacheRelationshipType { get; private set; }


        public ICacheList CacheList { get; private set; }


        public ICacheMethod CacheMethod { get; private set; }


        public ICacheWorkflow CacheWorkflow { get; private set; }


        public ICacheServerEvents CacheServerEvents { get; private set; }


        public ICacheI18NHelper CacheI18NHelper { get; private set; }


        public ICacheInnovatorVariables CacheInnovatorVariables { get; private set; }


        public ICacheItemType CacheItemType { get; private set; }


        public ITemplateLoader TemplateLoader { get; private set; }


        public ISequence Sequence { get; private set; }


        public ILogonUserInfo LogonUserInfo { get; private set; }


        public IFrameworkLicense FrameworkLicense { get; private set; }

        public Aras.Server.Licensing.ILicenseManager LicenseManager { get; private set; }

        public Aras.Common.Cryptography.ISymmetricAlgorithms SymmetricAlgorithms { get; private set; }


        /// <summary>
        /// Typed as the non-generic ILogger although Init assigns the class-specific
        /// ILogger&lt;CallContextInternal&gt;, so its category is still this class.
        /// </summary>
        public Microsoft.Extensions.Logging.ILogger ArasLogger { get; private set; }

        public ICoreLogger Logger { get; private set; }


        public ILoggerFactory LoggerFactory { get; private set; }


        public IQueryBuilder QueryBuilder { get; private set; }


        public ISessionI18nProvider SessionI18NProvider { get; private set; }

        public ISecurityPermissions SecurityPermissions { get; private set; }

        public IGetIdentityListDb IdentityListDbContainer { get; private set; }

        public GetItem.QueryDataInfo.IQueryDataInfoFactory QueryDataInfoFactory { get; private set; }

        public SoapActions.ISoapActionNameTransformer SoapActionNameTransformer { get; private set; }


        #endregion
    }
}
