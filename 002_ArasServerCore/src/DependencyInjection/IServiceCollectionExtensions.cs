/*
 * Registers the core server services with Microsoft dependency injection in three steps: SQL
 * modules, caches with their invalidation messaging, and the remaining core services. Almost
 * everything is scoped, so each scope gets its own instances; a few factories and providers are
 * singletons shared across scopes. Some interfaces are registered as forwards that resolve another
 * registration from the same provider. That way both interface names share one instance, per scope
 * for scoped services or per container for singletons. The method returns the same collection so
 * calls can be chained.
 */
using Aras.IOM;
using Aras.IOM.OAuth;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.DependencyInjection;
using Aras.Server.Core.DBClasses.SqlModule;
using Aras.Server.Core.RabbitMQBroker;
using Aras.Server.Core.ArasSession;
using Aras.Server.Core.Configurator;
using Aras.Server.Licensing;
using Aras.Server.OAuth;
using Aras.Server.Security;

namespace Aras.Server.Core.DependencyInjection
{
    internal static class IServiceCollectionExtensions
    {
        /// <summary>
        /// All three steps add to the collection passed in. Registration order matters only for
        /// duplicate service types: when such a type is resolved singly, the last registration
        /// wins.
        /// </summary>
        public static IServiceCollection AddInnovatorCoreServices(this IServiceCollection services)
        {
            RegisterSqlModules(services);
            RegisterInnovatorCaches(services);
            RegisterCoreDependencies(services);
            return services;
        }

        private static void RegisterSqlModules(IServiceCollection services)
        {
            // The concrete SQL module classes are registered under their own types, so consumers
            // ask for the class itself. In this method only InnovatorSqlModules is reachable
            // through an interface.
            services.AddScoped<StandardUnmanagedInternalSqlModule>();
            services.AddScoped<StandardManagedInternalSqlModule>();
            services.AddScoped<DatabaseOwnerInternalSqlModule>();
            services.AddScoped<IInnovatorSqlModules, InnovatorSqlModules>();
            services.AddScoped<TokenProtectedUnmanagedInternalSqlModule>();
        }

        private static void RegisterInnovatorCaches(IServiceCollection services)
        { 
            // Runs first with this assembly as input, so any registrations it adds are in the
            // collection before the singleton dependency registry.
            services.RegisterAdditionalCacheDependencies(typeof(IServiceCollectionExtensions).Assembly);
            // ICacheDependencies is a singleton, so one instance serves every scope. It must not
            // take scoped services as dependencies; the container rejects that when scope
            // validation is enabled.
            services.AddSingleton<ICacheDependencies, CacheDependencies>();

            // CacheManager and the individual cache services are scoped, so each scope sees its
            // own cache objects. Any data they share must come from the singletons registered in
            // this method or from state outside the container.
            services.AddScoped<ICacheManager, CacheManager>();
            services.AddScoped<ICacheInvalidationBrokerFactory, CacheInvalidationBrokerFactory>();
            // The messenger and connection factories are singletons shared by all scopes, while
            // the broker factory above gets a new instance per scope.
            services.AddSingleton<IMessengerFactory, RabbitMQMessengerFactory>();
            services.AddSingleton<IRabbitMQConnectionFactory, RabbitMQConnectionFactory>();
            services.AddScoped<IBaseCache, BaseCache>();
            services.AddScoped<ICacheErrorLookup, CacheErrorLookup>();
            services.AddScoped<ICacheRelationshipType, CacheRelationshipType>();
            services.AddScoped<ICacheItemType, CacheItemType>();
            services.AddScoped<ICache, Core.Cache>();
            services.AddScoped<Common.IStorage, CacheStorage>();
            services.AddScoped<ICachePermissions, CachePermissions>();
            services.AddScoped<ICachePreference, CachePreference>();
            services.AddScoped<ICacheFileRepresentations, CacheFileRepresentations>();
            services.AddScoped<ICacheSystemEvent, CacheSystemEvent>();
            services.AddScoped<ICacheIdentity, CacheIdentity>();
            services.AddScoped<ICacheList, CacheList>();
            services.AddScoped<ICacheInnovatorUser, CacheInnovatorUser>();
            services.AddScoped<ICacheRevisions, CacheRevisions>();
            services.AddScoped<ICacheMethod, CacheMethod>();
            services.AddScoped<ICacheHistory, CacheHistory>();
            services.AddScoped<ICacheWorkflow, CacheWorkflow>();
            // Forwarding registration: ICacheWorkflowPublic resolves the scoped ICacheWorkflow, so
            // both interfaces give the same CacheWorkflow instance within a scope rather than two
            // separate ones.
            services.AddScoped<ICacheWorkflowPublic>(provider => provider.GetRequiredService<ICacheWorkflow>());
            services.AddScoped<ICacheServerEvents, CacheServerEvents>();
            services.AddScoped<ICacheSequence, CacheSequence>();
            services.AddScoped<ICacheI18NHelper, CacheI18NHelper>();
            services.AddScoped<ICacheProperties, CacheProperties>();
            services.AddScoped<ICacheInnovatorVariables, CacheInnovatorVariables>();
            services.AddScoped<ICacheTeam, CacheTeam>();
            services.AddScoped<ICacheLifecycle, CacheLifecycle>();
            services.AddScoped<ICacheVaultServer, CacheVaultServer>();
            services.AddScoped<ICacheEnterpriseSearch, CacheEnterpriseSearch>();
            services.AddScoped<ICacheFileType, CacheFileType>();
            services.AddScoped<ICacheClientMethods, CacheClientMethods>();
            services.AddScoped<ICacheArasSessionManager, CacheArasSessionManager>();
            services.AddScoped<ICacheDates, CacheDates>();
            services.AddScoped<ICacheForm, CacheForm>();
            services.AddScoped<ICacheTokenProtectedFunctions, CacheTokenProtectedFunctions>();
            services.AddScoped<ICacheEffectivityServices, CacheEffectivityServices>();
            services.AddScoped<ICacheWhereUsedAsDataSource, CacheWhereUsedAsDataSource>();
            services.AddScoped<ICacheXProperties, CacheXProperties>();
        }

        private static void RegisterCoreDependencies(IServiceCollection services)
        {
            // The call context is scoped; it resolves its members from the current request's
            // scope, so those services are registered directly here or in ArasServerCoreModule.
            services.AddScoped<ICallContextInternal, CallContextInternal>();
            // Services from here on are scoped unless noted otherwise. The exceptions are the i18n
            // provider pair and the singletons that AddHttpClient adds.
            services.AddScoped<IPermissions, PermissionsInternal>();
            services.AddScoped<IVaultTransaction, VaultTransaction>();
            services.AddScoped<IVaultServer, VaultServer>();
            services.AddScoped<AccessControl.IEnvironmentAttributeEvaluator, AccessControl.Mandatory.EnvironmentAttributeEvaluator>();
            services.AddScoped<Aras.Common.Cryptography.ISymmetricAlgorithms, Aras.Common.Cryptography.SymmetricAlgorithms>();

            // The factory is built per scope from that scope's IInnovatorContext. The lambda reads
            // OAuthClientConfiguration each time it is invoked, not once at registration, so it
            // picks up the value the context holds at the time of the call.
            services.AddScoped<ITokenProviderFactory>(provider =>
            {
                var innovatorContextI = provider.GetRequiredService<IInnovatorContext>();
                return new TokenProviderFactory(() => innovatorContextI.OAuthClientConfiguration);
            });
            // AddHttpClient registers IHttpClientFactory and its supporting services. Services
            // resolved from this container can then obtain HttpClient instances through the
            // factory.
            services.AddHttpClient();
            services.AddScoped<IDiscoveryDocumentProvider, InternalDiscoveryDocumentProvider>();
            services.AddScoped<IAuthenticatorFactory, AuthenticatorFactory>();
            services.AddScoped<IRequestSenderFactory, RequestSenderFactory>();
            services.AddScoped<IActiveUsersCountQuery, ActiveUsersCountQuery>();
            services.AddScoped<ICheckUpdateInfoManager, CheckUpdateInfoManager>();
            services.AddScoped<IServerInfoProvider, ServerInfoProvider>();
            services.AddScoped<ICheckUpdateInfoPayloadSerializer, XmlCheckUpdateInfoPayloadSerializer>();
            services.AddScoped<IServerInfoSerializer, XmlServerInfoSerializer>();
            services.AddScoped<IPayloadEncryptor, XmlPayloadEncryptor>();
            services.AddScoped<IUpdateCheckSettingsProvider, UpdateCheckSettingsProvider>();
            services.AddScoped<IVersionConfig, VersionConfig>();
            services.AddScoped<IApplySql, ApplySql>();
            services.AddScoped<IConfiguratorModule, ConfiguratorModule>();
            services.AddScoped<IScopeResolverModule, ScopeResolverModule>();
            services.AddScoped<Aras.Server.Configurator.Abstractions.Internal.IConfiguratorServices, ConfiguratorServicesInternal>();
            services.AddScoped<ISoapGuid, SoapGuid>();
            services.AddScoped<ISequence, Sequence>();
            services.AddScoped<IContextState, RequestState>();
            services.AddScoped<IRevisions, Revisions>();
            services.AddScoped<IFipsInfo, FipsInfo>();
            services.AddScoped<IPasswordHashAlgorithmProvider, PasswordHashAlgorithmProvider>();
            services.AddScoped<IRoslynServerMethodCompilerFactory, RoslynServerMethodCompilerFactory>();
            services.AddScoped<IServerMethodCompiler, MethodInvocation.Compilers.ServerMethodCompiler>();
            services.AddScoped<IFrameworkLicenseInfo, FrameworkLicenseInfo>();
            services.AddScoped<IWhereClauseValidator, ItemAnalysis.WhereClauseValidator>();
            services.AddScoped<IPropertyValidator, PropertyValidatorInternal>();
            services.AddScoped<ISortOrder, SortOrder>();
            services.AddScoped<II18NHelper, I18NHelper>();
            services.AddScoped<DBClasses.Interfaces.ITransactionManager, DBClasses.Transactions.TransactionManager>();
            services.AddScoped<IErrorLookup, ErrorLookupInternal>();
            services.AddScoped<IDatabase, DBInternal>();
            services.AddScoped<ICoreMessageWriter, CoreMessageWriter>();
            services.AddScoped<ITokenProtectedFunctions, TokenProtectedFunctions>();
            // Forwards ITokenProtectedFunctionsPublicAPI to the scoped ITokenProtectedFunctions
            // with a cast, so both share one instance per scope. If the registered implementation
            // does not implement the public interface, resolving it throws InvalidCastException.
            services.AddScoped<ITokenProtectedFunctionsPublicAPI>(provider => (ITokenProtectedFunctionsPublicAPI)provider.GetRequiredService<ITokenProtectedFunctions>());
            services.AddScoped<IFrameworkLicense, FrameworkLicense>();
            services.AddScoped<ITemplateLoader, TemplateLoader>();
            services.AddScoped<ISecurityPermissions, SecurityPermissionsInternal>();
            services.AddScoped<IGuidModule, GuidModuleInternal>();
            services.AddScoped<ILogonUserInfo, LogonUserInfo>();
            services.AddScoped<ICss, Css>();
            services.AddScoped<IFileSystem, FileSystem>();
            services.AddScoped<IServerEnvironment, ServerEnvironmentInternal>();
            services.AddScoped<IVaultServerHelper, VaultServerHelper>();
            services.AddScoped<ICorporateTimeZoneProvider, CorporateTimeZoneProvider>();
            services.AddScoped<ISessionI18nContextInitializer, SessionI18nContextInitializer>();
            // The i18n provider is a singleton, and the next line registers the same object under
            // ISessionI18nSetter. Both interfaces therefore share one instance for the container's
            // lifetime, across all scopes. The cast throws on resolution if the implementation
            // lacks ISessionI18nSetter.
            services.AddSingleton<ISessionI18nProvider, SessionI18nProvider>();
            services.AddSingleton<ISessionI18nSetter>(provider => (ISessionI18nSetter)provider.GetRequiredService<ISessionI18nProvider>());
            services.AddScoped<IItemAnalysisInfo, ItemAnalysis.ItemAnalysisInfo>();
            services.AddScoped<ItemAnalysis.IItemAnalysisService, ItemAnalysis.ItemAnalysisService>();
            services.AddScoped<IRequestXmlValidator, ItemAnalysisRequestXmlValidator>();
            services.AddScoped<IOME.ConflictDetection.IConflictDetectionService, ConflictDetection.ConflictDetectionLocalService>();
            services.AddScoped<IIdentityIdsContainerHolder, IdentityIdsSessionContainerHolder>();
            services.AddScoped<Server.Security.IPermissionsProvider, PermissionsProvider>();
        }
    }
}
