/*
 * Registers the server core's services with an Autofac container builder. Load first runs the
 * feature-level extension registrations and nested modules, then adds the distributed
 * synchronizers, the SQL modules and finally the long list of core services, so for a service
 * registered more than once the core registration, added last, is the default one Autofac returns.
 * Most services live once per lifetime scope, a few once per container, and one gets a new
 * instance on every resolve. Several registrations call Initialize on activation. The
 * customization resolver given to the constructor is used only for the events factory provider.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using Aras.Cryptography;
using Aras.Mediator.Autofac;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Core.ArasSession;
using Aras.Server.Core.Configuration;
using Aras.Server.Core.ConfigSections;
using Aras.Server.Core.DBClasses.SqlModule;
using Aras.Server.Core.DependencyInjection.Cache;
using Aras.Server.Core.Diagnostics;
using Aras.Server.Core.Files;
using Aras.Server.Core.GetItem.QueryDataInfo;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.Extensions;
using Aras.Server.Core.ItemAnalysis;
using Aras.Server.Core.MetaData.ItemType.Events;
using Aras.Server.Core.Statistics;
using Aras.Server.CustomizationsFramework.Autofac;
using Aras.Server.CustomizationsFramework.Autofac.DependencyInjection;
using Aras.Server.FileExchange;
using Aras.Server.FileRepresentations;
using Aras.Server.Licensing;
using Aras.Server.OAuth;
using Aras.Server.SSVC;
using Autofac;

#pragma warning disable IDE0060 // Remove unused parameter

namespace Aras.Server.Core.DependencyInjection
{
    /// <summary>
    /// Autofac module that the host registers on its container builder; Autofac then calls Load
    /// once to add every registration below.
    /// </summary>
    internal class ArasServerCoreModule : Autofac.Module
    {
        /// <summary>
        /// Kept from construction until Load runs; only the IEventsFactoryProvider registration
        /// reads it, which is why RegisterCoreDependencies is an instance method while the other
        /// helpers are static.
        /// </summary>
        private readonly ICustomizationResolver _customizationResolver;

        /// <summary>
        /// Internal, so only code in this assembly (or one it exposes internals to) can build the
        /// module; a null resolver is not rejected here and would only reach
        /// RegisterCustomizableType.
        /// </summary>
        internal ArasServerCoreModule(ICustomizationResolver customizationResolver)
        {
            _customizationResolver = customizationResolver;
        }
        /// <summary>
        /// Registration order matters: with Autofac, the last registration of a service is the
        /// default for a single resolve, so services added in RegisterCoreDependencies override any
        /// earlier registration of the same service from the calls above it.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            // The assembly holding this module's runtime type; it goes to the cache and
            // action-handler registrations so they work on this assembly's types.
            var currentAssembly = GetType().Assembly;

            builder.RegisterInternalMethods();
            builder.RegisterApplyUpdateDependencies();
            builder.RegisterPropertyDataSourceInfoDependencies();
            builder.RegisterIdentityListDependencies();
            builder.RegisterAccessControlDependencies();
            builder.RegisterEnterpriseSearchDependencies();
            builder.RegisterInnovatorCaches(currentAssembly);
            // RegisterModule makes Autofac run the nested module's own Load as part of this
            // builder, so its registrations land before the ones added further down.
            builder.RegisterModule(new ActionHandlingModule());
            builder.RegisterModule(new PublicApiModule());
            builder.RegisterModule(new MethodInvocation.DependencyInjection.MethodInvocationModule());
            builder.RegisterActionHandlers(currentAssembly);

            // The synchronizer factory and the named synchronizers go in before the core services;
            // none of these registrations depend on each other's order, because Autofac resolves
            // lazily.
            RegisterDistributedSynchronizers(builder);

            RegisterSqlModules(builder);

            // Added last, so a core registration wins over an identical service type registered by
            // an extension call or nested module above.
            RegisterCoreDependencies(builder);
        }

        /// <summary>
        /// Registers the SQL module types, each shared once per lifetime scope, so all consumers in
        /// one request use the same instance of each.
        /// </summary>
        private static void RegisterSqlModules(ContainerBuilder builder)
        {
            // With no As call, Autofac exposes the type only as itself, so consumers must ask for
            // the concrete class; the same holds for the other unmapped SQL module types here.
            builder.RegisterType<StandardUnmanagedInternalSqlModule>().InstancePerLifetimeScope();
            builder.RegisterType<StandardManagedInternalSqlModule>().InstancePerLifetimeScope();
            builder.RegisterType<DatabaseOwnerInternalSqlModule>().InstancePerLifetimeScope();
            // Exposed only through IInnovatorSqlModules; resolving the concrete
            // InnovatorSqlModules class would fail because As replaces the default self
            // registration.
            builder.RegisterType<InnovatorSqlModules>()
                .As<IInnovatorSqlModules>()
                .InstancePerLifetimeScope();
            builder.RegisterType<TokenProtectedUnmanagedInternalSqlModule>().InstancePerLifetimeScope();
            builder.RegisterType<TokenProtectedManagedInternalSqlModule>().InstancePerLifetimeScope();
            builder.RegisterType<EvaluatePermissionsVersionGetter>()
                .As<IEvaluatePermissionsVersionGetter>()
                .InstancePerLifetimeScope();
        }

        /// <summary>
        /// Adds most of the server's services. Almost all are per lifetime scope, so one instance
        /// is shared by everything resolved in the same scope and discarded with it. The exceptions
        /// are Metrics, CryptoAlgorithmProvider, InnovatorApplicationState,
        /// InnovatorServerConfigProvider, VersioningDisciplineFactory and the events factory
        /// provider (once per container) and PerformAuthenticationOptionsProvider (new each time).
        /// </summary>
        private void RegisterCoreDependencies(ContainerBuilder builder)
        {
            builder.RegisterType<DatabaseInitializer>()
                .As<IDatabaseInitializer>()
                .InstancePerLifetimeScope();
            // The OAuth client configuration is read when a token provider needs it.
            builder.Register(c =>
                {
                    // The context is resolved right away and captured, not the component context
                    // c, because Autofac's component context must not be used after the
                    // registration delegate returns; the captured context belongs to the same
                    // scope as the factory.
                    var innovatorContext = c.Resolve<IInnovatorContext>();
                    return new IOM.OAuth.TokenProviderFactory(() => innovatorContext.OAuthClientConfiguration);
                })
                .As<IOM.OAuth.ITokenProviderFactory>()
                .InstancePerLifetimeScope();
            // Each scope calls GetConfig once on the container-wide provider, at the first resolve
            // of IInnovatorServerConfig in that scope, and keeps that result for the rest of the
            // scope.
            builder.Register(serviceProvider => serviceProvider
                    .Resolve<IInnovatorServerConfigProvider>()
                    .GetConfig())
                .As<IInnovatorServerConfig>()
                .InstancePerLifetimeScope();
            // AsImplementedInterfaces registers the container under every interface it implements
            // but not under its own class, and all of those interfaces share one instance per
            // scope.
            builder.RegisterType<ChangeTracker.ChangeTrackerContainer>()
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
            // The tracker comes from the separately shipped derived-relationships assembly.
            builder.Register(c => External.DerivedRelationships.ItemsTrackerFactory.Create(
                    c.Resolve<ICache>(), c.Resolve<IOM.IServerConnection>(), c.Resolve<Abstractions.Internal.IGetItem>(),
                    c.Resolve<ICacheProperties>(), c.Resolve<IXProperties>(), c.Resolve<ICacheLifecycle>(),
                    c.Resolve<Abstractions.Internal.IGuidModule>(), c.Resolve<IDatabase>(), c.Resolve<Abstractions.Internal.IErrorLookup>(),
                    c.Resolve<ICacheItemType>(), c.Resolve<Abstractions.Internal.II18NHelper>(), c.Resolve<Abstractions.Internal.IPermissions>(),
                    c.Resolve<Microsoft.Extensions.Logging.ILoggerFactory>(), c.Resolve<Abstractions.Internal.IRevisions>(),
                    c.Resolve<Abstractions.Internal.ILogonUserInfo>(), c.Resolve<Abstractions.Internal.IInnovatorVariables>(),
                    c.Resolve<Abstractions.Internal.IMethodEvaluator>(), c.Resolve<ISessionI18nProvider>()))
                .As<Abstractions.Internal.IDerivedRelationshipsChangeTracker>()
                .InstancePerLifetimeScope();
            // The licensing, file, versioning, export and item modules from here on follow the
            // same pattern: concrete type mapped to one interface, one instance per scope.
            builder.RegisterType<LicenseStorage>()
                .As<ILicenseStorage>()
                .InstancePerLifetimeScope();
            // FileRepresentationModule is exposed under all of its interfaces, all served by the
            // same per-scope instance.
            builder.RegisterType<FileRepresentationModule>()
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
            builder.RegisterType<Files.FileContainerLocator>()
                .As<Abstractions.Internal.IFileContainerLocator>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Files.FileContainerLocatorDataLayer>()
                .As<Abstractions.Internal.IFileContainerLocatorDataLayer>()
                .InstancePerLifetimeScope();
            builder.RegisterType<VersionItemProxy>()
                .As<Abstractions.Internal.IVersionItem>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ExportImportInternal>()
                .As<Abstractions.Internal.IExportImport>()
                .InstancePerLifetimeScope();
            builder.RegisterType<VaultFileManager>()
                .As<Abstractions.Internal.IVaultFileManager>()
                .InstancePerLifetimeScope();
            builder.RegisterType<CreateItemModule>()
                .As<Abstractions.Internal.ICreateItemModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<SkipItemModule>()
                .As<Abstractions.Internal.ISkipItemModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<SystemEventLoggerInternal>()
                .As<Abstractions.Internal.ISystemEventLogger>()
                .InstancePerLifetimeScope();
            builder.RegisterType<MergeItemModule>()
                .As<Abstractions.Internal.IMergeItemModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<InnovatorUser>()
                .As<Abstractions.Internal.IInnovatorUser>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ApplyUpdate>()
                .As<Abstractions.Internal.IApplyUpdate>()
                .InstancePerLifetimeScope();
            builder.RegisterType<TransactionInternal>()
                .As<Abstractions.Internal.ITransaction>()
                .InstancePerLifetimeScope();
            builder.RegisterType<EmailInternal>()
                .As<Abstractions.Internal.IEmail>()
                .InstancePerLifetimeScope();
            builder.RegisterType<GetItemGridInternal>()
                .As<Abstractions.Internal.IGetItemGrid>()
                .InstancePerLifetimeScope();
            // OnActivated runs Initialize after Autofac builds the instance, once per scope
            // because the instance is shared; creating LifecycleInternal with new outside the
            // container skips that call.
            builder.RegisterType<LifecycleInternal>()
                .As<Abstractions.Internal.ILifecycle>()
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            builder.RegisterType<WorkflowInternal>()
                .As<Abstractions.Internal.IWorkflow>()
                .InstancePerLifetimeScope();
            builder.RegisterType<TasksInternal>()
                .As<Abstractions.Internal.ITasks>()
                .InstancePerLifetimeScope();
            builder.RegisterType<QueueProcessingModule>()
                .As<IQueueProcessingModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<EditItemModule>()
                .As<Abstractions.Internal.IEditItemModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<FileTransferResultModule>()
                .As<Abstractions.Internal.IFileTransferResultModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Aras.Server.FileExchange.Utils>()
                .As<Abstractions.Internal.IFileExchangeUtils>()
                .InstancePerLifetimeScope();
            // Derived from the per-scope configuration path: each scope reads the SMTP section
            // from GetConfig when SmtpServerConfig is first needed, and the email sender and Graph
            // client provider both take it from here.
            builder.Register(c => c.Resolve<IInnovatorServerConfigProvider>()
                .GetConfig()
                .GetSmtpServerConfig())
                .As<SmtpServerConfig>()
                .InstancePerLifetimeScope();
            // CreateClient with no name asks IHttpClientFactory for its default client; this
            // provider is resolved only when the email sender below picks Microsoft Graph
            // delivery.
            builder.Register(c => new MicrosoftGraphServiceClientProvider(
                    c.Resolve<SmtpServerConfig>(), c.Resolve<IHttpClientFactory>().CreateClient()))
                .As<Abstractions.Internal.IMicrosoftGraphServiceClientProvider>()
                .InstancePerLifetimeScope();
            // The configured delivery method picks the sender: the Microsoft Graph API or SMTP
            // (which also serves the pickup directory methods).
            builder.Register<Abstractions.Internal.IEmailSender>(c =>
                {
                    var smtpServerConfig = c.Resolve<SmtpServerConfig>();
                    // Example: DeliveryMethod MicrosoftGraphApi resolves the Graph client provider
                    // and builds a MicrosoftGraphApiEmailSender; any other value builds an
                    // SmtpEmailSender from the same config and never resolves the Graph provider
                    // or its HTTP client. The generic type on Register makes IEmailSender the
                    // exposed service without an As call.
                    return smtpServerConfig.DeliveryMethod == MailDeliveryMethod.MicrosoftGraphApi
                        ? new MicrosoftGraphApiEmailSender(c.Resolve<Abstractions.Internal.IMicrosoftGraphServiceClientProvider>())
                        : new SmtpEmailSender(smtpServerConfig);
                })
                .InstancePerLifetimeScope();
            builder.RegisterType<TransformationInternal>()
                .As<Abstractions.Internal.ITransformation>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ApplyAml>()
                .As<Abstractions.Internal.IApplyAml>()
                .InstancePerLifetimeScope();
            builder.RegisterType<LogoffModule>()
                .As<ILogoffModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<LockUnlock>()
                .As<Abstractions.Internal.ILockUnlock>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ArasSessionManager>()
                .As<Abstractions.Internal.IArasSessionManager>()
                .InstancePerLifetimeScope();
            builder.RegisterType<LicenseManager>()
                .As<ILicenseManager>()
                .InstancePerLifetimeScope();
            // The SSVC licence is read through the cache that wraps the plain manager, so every
            // caller of ISsvcLicenseManager gets the cached one; the same instance clears the cache
            // for the callers of ISsvcLicenseManagerWithCache.
            builder.RegisterType<SsvcLicenseManager>()
                .As<ISsvcLicenseManager>()
                .InstancePerLifetimeScope();
            // Autofac wraps every resolve of ISsvcLicenseManager: the caller gets
            // SsvcLicenseManagerWithCache, which receives the plain SsvcLicenseManager as its
            // inner instance.
            builder.RegisterDecorator<SsvcLicenseManagerWithCache, ISsvcLicenseManager>();
            // The cast succeeds only because the decorated ISsvcLicenseManager is the cache type;
            // if the decorator registration were removed, this resolve would throw
            // InvalidCastException.
            builder.Register(c => (ISsvcLicenseManagerWithCache)c.Resolve<ISsvcLicenseManager>())
                .As<ISsvcLicenseManagerWithCache>()
                .InstancePerLifetimeScope();
            builder.RegisterType<SSVCManager>()
                .As<ISSVCManager>()
                .InstancePerLifetimeScope();
            builder.RegisterType<TargetUsersProvider>()
                .As<ITargetUsersProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<GetItemRepeatConfigModule>()
                .As<Abstractions.Internal.IGetItemRepeatConfigModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<KeyedName>()
                .As<Abstractions.Internal.IKeyedName>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ItemTypeModule>()
                .As<Abstractions.Internal.IItemTypeModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<History>()
                .As<IHistory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Form>()
                .As<Abstractions.Internal.IForm>()
                .InstancePerLifetimeScope();
            // Registered as itself only and once per container; a container-wide instance takes
            // its dependencies from the root scope, so it must not depend on per-scope services.
            builder.RegisterType<Diagnostics.Metrics>()
                .SingleInstance();
            builder.RegisterType<AuthenticateInternal>()
                .As<Abstractions.Internal.IAuthenticateInternal>()
                .InstancePerLifetimeScope();
            builder.RegisterType<SystemEventProvider>()
                .As<ISystemEventProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<IdentityModule>()
                .As<IIdentityModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ApplyMethod>()
                .As<Abstractions.Internal.IApplyMethod>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ServerEvents>()
                .As<Abstractions.Internal.IServerEvents>()
                .InstancePerLifetimeScope();
            builder.RegisterType<VariablesInternal>()
                .As<Abstractions.Internal.IVariables>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Files.FileContainerItemsDataLayer>()
                .As<Abstractions.Internal.IFileContainerItemsDataLayer>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Files.FileManager>()
                .As<Abstractions.Internal.IFileManager>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Files.FileContainerItems>()
                .As<Abstractions.Internal.IFileContainerItems>()
                .InstancePerLifetimeScope();
            builder.RegisterType<XmlValidatorFactory>()
                .As<IXmlValidatorFactory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<InternalMethodsFactory>()
                .As<Abstractions.Internal.IInternalMethodsFactory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<SystemClock>()
                .As<ISystemClock>()
                .InstancePerLifetimeScope();
            builder.RegisterType<DatabaseInfoProvider>()
                .As<IDatabaseInfoProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<DbCommandInvokerFactory>()
                .As<IDbCommandInvokerFactory>()
                .InstancePerLifetimeScope();
            // The algorithm provider is shared by the whole container, while XmlPayloadEncryptor
            // and the password hash provider below are per scope.
            builder.RegisterType<CryptoAlgorithmProvider>()
                .As<ICryptoAlgorithmProvider>()
                .SingleInstance();
            builder.RegisterType<XmlPayloadEncryptor>()
                .As<IPayloadEncryptor>()
                .InstancePerLifetimeScope();
            // The server info, statistics and update-check services below are all per scope and
            // resolved only through their interfaces.
            builder.RegisterType<ServerInfoProvider>()
                .As<IServerInfoProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<StatisticCollectorsFactory>()
                .As<IStatisticCollectorsFactory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<XmlStatisticPayloadSerializer>()
                .As<IStatisticPayloadSerializer>()
                .InstancePerLifetimeScope();
            builder.RegisterType<XmlStatisticSerializer>()
                .As<IStatisticSerializer>()
                .InstancePerLifetimeScope();
            builder.RegisterType<StatisticsStorageFactory>()
                .As<IStatisticsStorageFactory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<StatisticsManager>()
                .As<IStatisticsManager>()
                .InstancePerLifetimeScope();
            builder.RegisterType<XmlServerInfoSerializer>()
                .As<IServerInfoSerializer>()
                .InstancePerLifetimeScope();
            builder.RegisterType<AgentService.AgentClientConfigurationProvider>()
                .As<AgentService.IAgentClientConfigurationProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<AgentService.AgentClient>()
                .As<AgentService.IAgentClient>()
                .InstancePerLifetimeScope();
            builder.RegisterType<InnovatorClientUriProvider>()
                .As<Abstractions.Internal.IInnovatorClientUriProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<InternalDiscoveryDocumentProvider>()
                .As<IOM.OAuth.IDiscoveryDocumentProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<AuthenticatorFactory>()
                .As<IAuthenticatorFactory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<RequestSenderFactory>()
                .As<IRequestSenderFactory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ActiveUsersCountQuery>()
                .As<Aras.Server.Core.ArasSession.IActiveUsersCountQuery>()
                .InstancePerLifetimeScope();
            builder.RegisterType<CheckUpdateInfoManager>()
                .As<ICheckUpdateInfoManager>()
                .InstancePerLifetimeScope();
            builder.RegisterType<XmlCheckUpdateInfoPayloadSerializer>()
                .As<ICheckUpdateInfoPayloadSerializer>()
                .InstancePerLifetimeScope();
            builder.RegisterType<UpdateCheckSettingsProvider>()
                .As<IUpdateCheckSettingsProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<VersionConfig>()
                .As<Abstractions.Internal.IVersionConfig>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ApplySql>()
                .As<Abstractions.Internal.IApplySql>()
                .InstancePerLifetimeScope();
            builder.RegisterType<SoapGuid>()
                .As<Abstractions.Internal.ISoapGuid>()
                .InstancePerLifetimeScope();
            // IContextState is backed by RequestState, giving each scope its own state object.
            builder.RegisterType<RequestState>()
                .As<IContextState>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Revisions>()
                .As<Abstractions.Internal.IRevisions>()
                .InstancePerLifetimeScope();
            builder.RegisterType<WhereUsed>()
                .As<Abstractions.Internal.IWhereUsed>()
                .InstancePerLifetimeScope();
            // The metadata fills its dictionaries on first use and never clears them, so a scope
            // (one request) gets its own instance and sees the item types as they are then.
            builder.RegisterType<OData.ODataInnovatorMetadata>()
                .As<OData.IODataMetadata>()
                .InstancePerLifetimeScope();
            builder.RegisterType<FipsInfo>()
                .As<Abstractions.Internal.IFipsInfo>()
                .InstancePerLifetimeScope();
            builder.RegisterType<PasswordHashAlgorithmProvider>()
                .As<IPasswordHashAlgorithmProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<FrameworkLicenseInfo>()
                .As<IFrameworkLicenseInfo>()
                .InstancePerLifetimeScope();
            builder.RegisterType<WhereClauseValidator>()
                .As<Abstractions.Internal.IWhereClauseValidator>()
                .InstancePerLifetimeScope();
            builder.RegisterType<PropertyValidatorInternal>()
                .As<Abstractions.Internal.IPropertyValidator>()
                .InstancePerLifetimeScope();
            builder.RegisterType<SortOrder>()
                .As<Abstractions.Internal.ISortOrder>()
                .InstancePerLifetimeScope();
            builder.RegisterType<CoreMessageWriter>()
                .As<Abstractions.Internal.ICoreMessageWriter>()
                .InstancePerLifetimeScope();
            builder.RegisterType<CoreLogger>()
                .As<Abstractions.Internal.ICoreLogger>()
                .InstancePerLifetimeScope();
            builder.RegisterType<FrameworkLicense>()
                .As<IFrameworkLicense>()
                .InstancePerLifetimeScope();
            builder.RegisterType<TemplateLoader>()
                .As<Abstractions.Internal.ITemplateLoader>()
                .InstancePerLifetimeScope();
            builder.RegisterType<GuidModuleInternal>()
                .As<Abstractions.Internal.IGuidModule>()
                .InstancePerLifetimeScope();
            builder.RegisterType<LogonUserInfo>()
                .As<Abstractions.Internal.ILogonUserInfo>()
                .InstancePerLifetimeScope();
            builder.RegisterType<Css>()
                .As<Abstractions.Internal.ICss>()
                .InstancePerLifetimeScope();
            builder.RegisterType<FileSystem>()
                .As<Abstractions.Internal.IFileSystem>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ServerEnvironmentInternal>()
                .As<Abstractions.Internal.IServerEnvironment>()
                .InstancePerLifetimeScope();
            builder.RegisterType<VaultServerHelper>()
                .As<IVaultServerHelper>()
                .InstancePerLifetimeScope();
            builder.RegisterType<VaultActionProcessor>()
                .As<Abstractions.Internal.IVaultActionProcessor>()
                .InstancePerLifetimeScope();
            builder.RegisterType<VaultResponseModule>()
                .As<IVaultResponseModule>()
                .InstancePerLifetimeScope();
            // Keeps the on-demand target vault between its calls, so one instance per scope.
            builder.RegisterType<Aras.Server.Replication.RequestProcessor>()
                .As<Aras.Server.Replication.IRequestProcessor>()
                .InstancePerLifetimeScope();
            builder.RegisterType<I18nSessionContext>()
                .As<ISessionI18nContext>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ItemAnalysisInfo>()
                .As<Abstractions.Internal.IItemAnalysisInfo>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ItemAnalysisService>()
                .As<Aras.Server.Core.ItemAnalysis.IItemAnalysisService>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ItemAnalysisRequestXmlValidator>()
                .As<IRequestXmlValidator>()
                .InstancePerLifetimeScope();
            builder.RegisterType<DBClasses.SqlFunctionHelper>()
                .As<Aras.Server.Core.DBClasses.ISqlFunctionHelper>()
                .InstancePerLifetimeScope();
            // The update, apply, delete, add and get item services each run Initialize on
            // activation, so their instances are set up before the resolve that created them
            // returns to the caller.
            builder.RegisterType<UpdateItemInternal>()
                .As<Abstractions.Internal.IUpdateItem>()
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            builder.RegisterType<ApplyItemActionHandlerInternal>()
                .As<Abstractions.Internal.IApplyItem>()
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            builder.RegisterType<Delete>()
                .As<Abstractions.Internal.IDelete>()
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            builder.RegisterType<AddItemInternal>()
                .As<Abstractions.Internal.IAddItem>()
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            // Exposed both as IGetItem and as GetItemInternal; since it is one registration, both
            // service types return the same per-scope instance and Initialize runs once for it.
            builder.RegisterType<GetItemInternal>()
                .As<Abstractions.Internal.IGetItem>()
                .AsSelf()
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            builder.RegisterType<InnovatorVariables>()
                .As<Abstractions.Internal.IInnovatorVariables>()
                .InstancePerLifetimeScope();
            builder.RegisterType<QueryBuilder.QueryBuilderService>()
                .As<QueryBuilder.IQueryBuilder>()
                .InstancePerLifetimeScope();
            // XProperties also needs Initialize after construction; the environment attribute
            // controller below is built in the same resolve, before that Initialize runs.
            builder.RegisterType<XProperties>()
                .As<IXProperties>()
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            // One instance per scope behind both interfaces, created within the resolve that asks
            // for it, so the Initialize handlers of XProperties and IOMConnection run once that resolve has finished.
            builder.RegisterType<AccessControl.Mandatory.EnvironmentAttributeContextController>()
                .As<AccessControl.Mandatory.IEnvironmentAttributeModuleInternal>()
                .As<AccessControl.Mandatory.IEnvironmentAttributeModule>()
                .InstancePerLifetimeScope();
            // FindConstructorsWith limits Autofac to the non-public instance constructors of
            // IOMConnection, so a public constructor would be ignored; Initialize runs on
            // activation like the other item services.
            builder.RegisterType<IOMConnection>()
                .As<IOM.IServerConnection>()
                .FindConstructorsWith(type => type.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic))
                .InstancePerLifetimeScope()
                .OnActivated(args => args.Instance.Initialize());
            // One container-wide instance serves both interfaces, so state written through
            // IInnovatorApplicationState is seen through IInnovatorApplication and by every scope.
            builder.RegisterType<InnovatorApplicationState>()
                .As<IInnovatorApplicationState>()
                .As<IInnovatorApplication>()
                .SingleInstance();
            // The context and session are per scope, unlike the application state above, which is
            // shared by all scopes.
            builder.RegisterType<InnovatorContext>()
                .As<IInnovatorContext>()
                .InstancePerLifetimeScope();
            builder.RegisterType<InnovatorHttpSession>()
                .As<IInnovatorSession>()
                .InstancePerLifetimeScope();
            // Container-wide provider; the per-scope IInnovatorServerConfig and SmtpServerConfig
            // registrations above each call GetConfig on this single instance.
            builder.RegisterType<InnovatorServerConfigProvider>()
                .As<IInnovatorServerConfigProvider>()
                .SingleInstance();
            // One factory for the whole container, so its dependencies come from the root scope.
            builder.RegisterType<VersioningDisciplineFactory>()
                .As<IVersioningDisciplineFactory>()
                .SingleInstance();
            // No lifetime call means Autofac's default: each resolve, even within one scope,
            // builds a new options provider.
            builder.RegisterType<Authentication.PerformAuthenticationOptionsProvider>()
                .As<Authentication.IPerformAuthenticationOptionsProvider>();
            // The resolver decides which implementation of IEventsFactoryProvider is registered,
            // and the result is kept as one instance for the whole container.
            builder.RegisterCustomizableType<EventsFactoryProvider, IEventsFactoryProvider>(_customizationResolver)
                .SingleInstance();
        }

        /// <summary>
        /// Registers the synchronizer factory and three synchronizer implementations, each per
        /// scope; the implementations are keyed by name only, so a plain resolve of
        /// IDistributedSynchronizer finds none and callers must ask by key.
        /// </summary>
        private static void RegisterDistributedSynchronizers(ContainerBuilder builder)
        {
            // Unkeyed and per scope; it is the one synchronizer service here that a plain resolve
            // can return.
            builder.RegisterType<Aras.Common.DistributedSynchronizerFactory>()
                .As<Aras.Common.IDistributedSynchronizerFactory>()
                .InstancePerLifetimeScope();

            // Available only through ResolveNamed with the key "db_protected"; Named does not also
            // register the type as the default IDistributedSynchronizer.
            builder.RegisterType<Aras.Common.ProtectedDbDistributedSynchronizer>()
                .Named<Aras.Common.IDistributedSynchronizer>("db_protected")
                .InstancePerLifetimeScope();

            // Keyed "db_var"; a second key pointing at the same type in this scope would return
            // this same per-scope instance only for that key.
            builder.RegisterType<Aras.Common.DbDistributedSynchronizer>()
                .Named<Aras.Common.IDistributedSynchronizer>("db_var")
                .InstancePerLifetimeScope();

            // Keyed "in_proc"; like the two above, one instance per scope for this key, so
            // separate scopes get separate synchronizer objects.
            builder.RegisterType<Aras.Common.InProcessDistributedSynchronizer>()
                .Named<Aras.Common.IDistributedSynchronizer>("in_proc")
                .InstancePerLifetimeScope();
        }
    }
}
