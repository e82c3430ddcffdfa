/*
 * Describes the internal call context as a set of get-only properties, one per server service:
 * item operations such as add, get, update, delete, lock and lifecycle, a family of caches,
 * logging, the HTTP context and response, licensing, cryptography, vault and workflow. Code that
 * holds a context reaches its collaborators through these properties. The interface sets no order
 * of use and says nothing about how long each value lives or whether one may be null.
 */
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Core.GetItem.QueryDataInfo;
using Aras.Server.Core.QueryBuilder;
using Aras.Server.Core.SoapActions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ICallContextInternal
    {
        public IAddItem AddItem { get; }
        public IApplyItem ApplyItem { get; }
        /// <summary>
        /// In SoapActionsModule the container maps IApplySoapAction to ApplyRegisteredSoapAction,
        /// one instance per lifetime scope.
        /// </summary>
        public IApplySoapAction ApplySoapAction { get; }
        public IApplySql ApplySql { get; }
        public IAuthenticateInternal AuthenticateInternal { get; }
        public Aras.Mediator.IActionProcessor ActionProcessor { get; }
        /// <summary>
        /// Cache is followed by a run of Cache-prefixed properties, each with its own interface;
        /// CacheStorage alone is typed from Aras.Common.
        /// </summary>
        public ICache Cache { get; }
        public ICacheClientMethods CacheClientMethods { get; }
        public ICacheDates CacheDates { get; }
        public ICacheI18NHelper CacheI18NHelper { get; }
        public ICacheIdentity CacheIdentity { get; }
        public ICacheInnovatorVariables CacheInnovatorVariables { get; }
        public ICacheItemType CacheItemType { get; }
        public ICacheLifecycle CacheLifecycle { get; }
        public ICacheList CacheList { get; }
        public ICacheMethod CacheMethod { get; }
        public ICacheProperties CacheProperties { get; }
        public ICacheRelationshipType CacheRelationshipType { get; }
        public ICacheServerEvents CacheServerEvents { get; }
        public Aras.Common.IStorage CacheStorage { get; }
        public ICacheWorkflow CacheWorkflow { get; }
        /// <summary>
        /// Source of the classification trees that XClassificationTreeRequestController serializes.
        /// </summary>
        public ICacheXProperties CacheXProperties { get; }
        public IChangeTracker ChangeTracker { get; }
        /// <summary>
        /// The ASP.NET Core HttpContext of the call; Response further down is a separate
        /// HttpResponse member.
        /// </summary>
        public HttpContext Context { get; }
        public IInnovatorContext ContextII { get; }
        public ICss Css { get; }
        public Aras.Server.Core.IDatabase DB { get; }
        public IDelete DeleteItem { get; }
        public IEmail Email { get; }
        public IEnvironmentAttributeModuleInternal EnvironmentAttributeModule { get; }
        public IErrorLookup ErrorLookup { get; }
        public IExportImport ExportImport { get; }
        public IFileSystem FileSystem { get; }
        public IFrameworkLicense FrameworkLicense { get; }
        public IGetItem GetItem { get; }
        public IGetItemGrid GetItemGrid { get; }
        /// <summary>
        /// Named Guid but typed IGuidModule, not System.Guid, although System is imported in this
        /// file.
        /// </summary>
        public IGuidModule Guid { get; }
        public II18NHelper I18NHelper { get; }
        public IIdentityModule Identity { get; }
        public IInnovatorVariables InnovatorVariables { get; }
        public Aras.IOM.IServerConnection IOMConnection { get; }
        public ILifecycle LifeCycle { get; }
        public Aras.Server.Licensing.ILicenseManager LicenseManager { get; }
        public ILockUnlock LockUnlock { get; }
        /// <summary>
        /// Three logging members coexist: Logger as ICoreLogger, ArasLogger as a
        /// Microsoft.Extensions.Logging ILogger, and LoggerFactory for creating further ILogger
        /// instances.
        /// </summary>
        public ICoreLogger Logger { get; }
        public ICoreMessageWriter MessageWriter { get; }
        public ILogonUserInfo LogonUserInfo { get; }
        public IMethodEvaluator MethodEvaluator { get; }
        public IPermissions Permissions { get; }
        public IPropertyValidator PropertyValidator { get; }
        public IQueueProcessingModule QueueProcessingModule { get; }
        public IContextState RequestState { get; }
        public HttpResponse Response { get; }
        public ISequence Sequence { get; }
        public Aras.Common.Cryptography.ISymmetricAlgorithms SymmetricAlgorithms { get; }
        public IServerEnvironment ServerEnvironment { get; }
        public ISystemEventLogger SystemEventLogger { get; }
        public ITemplateLoader TemplateLoader { get; }
        /// <summary>
        /// Typed by the public API interface; TokenProtectedFunctionsModule below exposes the
        /// internal ITokenProtectedFunctions instead.
        /// </summary>
        public ITokenProtectedFunctionsPublicAPI TokenProtectedFunctions { get; }
        public ITokenProtectedFunctions TokenProtectedFunctionsModule { get; }
        /// <summary>
        /// Transaction, TransactionManager from DBClasses.Interfaces and VaultTransaction are three
        /// separate members with different interface types.
        /// </summary>
        public ITransaction Transaction { get; }
        public ITransformation Transformation { get; }
        public IUpdateItem UpdateItem { get; }
        public IVariables Variables { get; }
        public IVaultServer VaultServer { get; }
        public IVaultTransaction VaultTransaction { get; }
        public IWorkflow Workflow { get; }
        public IXProperties XProperties { get; }
        public DBClasses.Interfaces.ITransactionManager TransactionManager { get; }
        public Microsoft.Extensions.Logging.ILogger ArasLogger { get; }
        public ILoggerFactory LoggerFactory { get; }
        public IQueryBuilder QueryBuilder { get; }
        public ISessionI18nProvider SessionI18NProvider { get; }
        public ISecurityPermissions SecurityPermissions { get; }
        public IGetIdentityListDb IdentityListDbContainer { get; }
        public IQueryDataInfoFactory QueryDataInfoFactory { get; }
        /// <summary>
        /// SoapActionsModule registers one SoapActionsRegistry as both ISoapActionNameTransformer
        /// and ISoapActionsRegistry, so a container-supplied value here shares that registry's
        /// action list.
        /// </summary>
        public ISoapActionNameTransformer SoapActionNameTransformer { get; }
    }
}
