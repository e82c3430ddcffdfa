/*
 * Gathers what one server call works with behind a single disposable object: the System.Web
 * request objects, typed views over them, the item operation modules, and a Cache-prefixed
 * accessor for many cached domains. Code that holds it reaches a module through a property instead
 * of building one. GetItemForCache, for example, passes it whole into each request controller, and
 * XClassificationTreeRequestController reads CacheXProperties, CacheItemType, CacheDates,
 * ContextII and Logger from it.
 */
using System;
using System.Web;

namespace Aras.Server.Core
{
    /// <summary>
    /// Because it extends IDisposable, a caller can scope a context with a using block; every
    /// property here is read-only.
    /// </summary>
    internal interface ICallContextInternal : IDisposable
    {
        IAddItem AddItem { get; }
        /// <summary>
        /// Application, Context, Response and Server expose the System.Web objects directly, while
        /// ApplicationII, ContextII and SessionII are separate typed views alongside them.
        /// </summary>
        HttpApplicationState Application { get; }
        IInnovatorApplication ApplicationII { get; }
        IApplyAml ApplyAml { get; }
        IApplyItem ApplyItem { get; }
        IApplyMethod ApplyMethod { get; }
        IApplySoapAction ApplySoapAction { get; }
        IApplySql ApplySql { get; }
        IApplyUpdate ApplyUpdate { get; }
        IArasSessionManager ArasSessionManager { get; }
        /// <summary>
        /// Cache is typed ICache and stands apart from the domain caches that follow. Several
        /// domains pair a Cache-prefixed member with a plain module, such as CacheIdentity with
        /// Identity or CacheWorkflow with Workflow.
        /// </summary>
        ICache Cache { get; }
        ICacheArasSessionManager CacheArasSessionManager { get; }
        ICacheClientMethods CacheClientMethods { get; }
        ICacheDates CacheDates { get; }
        ICacheEnterpriseSearch CacheEnterpriseSearch { get; }
        ICacheErrorLookup CacheErrorLookup { get; }
        ICacheFileRepresentations CacheFileRepresentations { get; }
        ICacheFileType CacheFileType { get; }
        ICacheForm CacheForm { get; }
        ICacheHistory CacheHistory { get; }
        ICacheI18NHelper CacheI18NHelper { get; }
        ICacheIdentity CacheIdentity { get; }
        ICacheInnovatorUser CacheInnovatorUser { get; }
        ICacheInnovatorVariables CacheInnovatorVariables { get; }
        ICacheItemType CacheItemType { get; }
        ICacheLifecycle CacheLifecycle { get; }
        ICacheList CacheList { get; }
        ICacheMethod CacheMethod { get; }
        ICachePermissions CachePermissions { get; }
        ICachePreference CachePreference { get; }
        ICacheProperties CacheProperties { get; }
        ICacheRelationshipType CacheRelationshipType { get; }
        ICacheRevisions CacheRevisions { get; }
        ICacheSequence CacheSequence { get; }
        ICacheServerEvents CacheServerEvents { get; }
        /// <summary>
        /// CacheStorage is the one Cache-prefixed member typed from Aras.Common rather than as an
        /// ICache interface.
        /// </summary>
        Aras.Common.IStorage CacheStorage { get; }
        ICacheSystemEvent CacheSystemEvent { get; }
        ICacheTeam CacheTeam { get; }
        ICacheTokenProtectedFunctions CacheTokenProtectedFunctions { get; }
        ICacheVaultServer CacheVaultServer { get; }
        ICacheWorkflow CacheWorkflow { get; }
        ICacheXProperties CacheXProperties { get; }
        ICacheEffectivityServices CacheEffectivityServices { get; }
        Aras.Server.Core.Configurator.IConfiguratorModule Configurator { get; }
        HttpContext Context { get; }
        /// <summary>
        /// ContextII provides WriteTrace, which GetItemForCache.GetResultXml uses to record an
        /// aborted thread.
        /// </summary>
        IInnovatorContext ContextII { get; }
        ICreateItemModule CreateItem { get; }
        ICss Css { get; }
        IDatabase DB { get; }
        IDelete DeleteItem { get; }
        IEditItemModule EditItem { get; }
        IEmail Email { get; }
        Aras.Server.Core.AccessControl.Mandatory.IEnvironmentAttributeModule EnvironmentAttributeModule { get; }
        IErrorLookup ErrorLookup { get; }
        IExportImport ExportImport { get; }
        IFileExchangeUtils FileExchangeUtils { get; }
        /// <summary>
        /// FileRepresentationModule is typed as a concrete class rather than an interface, so
        /// callers bind to that implementation.
        /// </summary>
        Aras.Server.FileRepresentations.FileRepresentationModule FileRepresentationModule { get; }
        IFileSystem FileSystem { get; }
        IFileTransferResultModule FileTransferResultModule { get; }
        IFrameworkLicense FrameworkLicense { get; }
        IForm Form { get; }
        IGetItem GetItem { get; }
        IGetItemGrid GetItemGrid { get; }
        IGetItemRepeatConfigModule GetItemRepeatConfigModule { get; }
        IGuidModule Guid { get; }
        Aras.Server.Core.Interfaces.IChangeTracker ChangeTracker { get; }
        II18NHelper I18NHelper { get; }
        IIdentityModule Identity { get; }
        IInnovatorUser InnovatorUser { get; }
        IInnovatorVariables InnovatorVariables { get; }
        IInternalMethodsFactory InternalMethodsFactory { get; }
        Aras.IOM.IServerConnection IOMConnection { get; }
        IItemTypeModule ItemTypeModule { get; }
        IKeyedName KeyedName { get; }
        Aras.Server.Licensing.ILicenseManager LicenseManager { get; }
        ILifecycle LifeCycle { get; }
        ILockUnlock LockUnlock { get; }
        /// <summary>
        /// Logger is the ICoreLogger handed to each MetadataCachableResponse; ArasLogger further
        /// down is a separate Microsoft.Extensions.Logging logger.
        /// </summary>
        ICoreLogger Logger { get; }
        ILogonUserInfo LogonUserInfo { get; }
        ILogoffModule LogoffModule { get; }
        IMergeItemModule MergeItem { get; }
        IMethodEvaluator MethodEvaluator { get; }
        /// <summary>
        /// The four OAuth members are split between Aras.Server.OAuth factories and Aras.IOM.OAuth
        /// providers.
        /// </summary>
        Aras.Server.OAuth.IAuthenticatorFactory OAuthAuthenticatorFactory { get; }
        Aras.Server.OAuth.IRequestSenderFactory OAuthRequestSenderFactory { get; }
        Aras.IOM.OAuth.IDiscoveryDocumentProvider OAuthDiscoveryDocumentProvider { get; }
        Aras.IOM.OAuth.ITokenProviderFactory OAuthTokenProviderFactory { get; }
        IPermissions Permissions { get; }
        IPropertyValidator PropertyValidator { get; }
        IQueueProcessingModule QueueProcessingModule { get; }
        IContextState RequestState { get; }
        HttpResponse Response { get; }
        IRevisions Revisions { get; }
        Aras.Server.Core.Configurator.IScopeResolverModule ScopeResolver { get; }
        ISequence Sequence { get; }
        HttpServerUtility Server { get; }
        IServerEnvironment ServerEnvironment { get; }
        IServerEvents ServerEvents { get; }
        IInnovatorSession SessionII { get; }
        IHttpSessionStateManager SessionStateManager { get; }
        ISkipItemModule SkipItem { get; }
        ISoapGuid SoapGuid { get; }
        ISortOrder SortOrder { get; }
        Aras.Server.SSVC.ISSVCManager SSVCManager { get; }
        IStartup Startup { get; }
        ISystemEventLogger SystemEventLogger { get; }
        ISystemEventProvider SystemEventProvider { get; }
        ITasks Tasks { get; }
        ITemplateLoader TemplateLoader { get; }
        /// <summary>
        /// Token-protected functions appear twice: as this public API interface and, on the next
        /// line, as the concrete TokenProtectedFunctions class.
        /// </summary>
        ITokenProtectedFunctionsPublicAPI TokenProtectedFunctions { get; }
        TokenProtectedFunctions TokenProtectedFunctionsModule { get; }
        ITransaction Transaction { get; }
        ITransformation Transformation { get; }
        IUpdateItem UpdateItem { get; }
        IVariables Variables { get; }
        IVaultFileManager VaultFileManager { get; }
        IVaultResponseModule VaultResponseModule { get; }
        IVaultServer VaultServer { get; }
        IVaultTransaction VaultTransaction { get; }
        IVersionConfig VersionConfig { get; }
        IVersionItem VersionItem { get; }
        IWhereClauseHelper WhereClauseHelper { get; }
        IWhereUsed WhereUsed { get; }
        IWorkflow Workflow { get; }
        IXProperties XProperties { get; }
        /// <summary>
        /// TransactionManager and DbIsolationLevelManager come from DBClasses.Interfaces and are
        /// separate from the Transaction and DB members above.
        /// </summary>
        Aras.Server.Core.DBClasses.Interfaces.ITransactionManager TransactionManager { get; }
        Microsoft.Extensions.Logging.ILogger ArasLogger { get; }
        Aras.Server.Core.DBClasses.Interfaces.IDbIsolationLevelManager DbIsolationLevelManager { get; }
        IAuthenticateInternal AuthenticateInternal { get; }
        Aras.Server.Core.QueryBuilder.IQueryBuilder QueryBuilder { get; }
    }
}
