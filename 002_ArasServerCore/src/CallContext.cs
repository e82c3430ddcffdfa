using System;
using Autofac;
using Microsoft.AspNetCore.Http;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core
{
    /// <summary>
    /// Represents the CallContext object.
    /// </summary>
    /// <remarks>
    /// The CallContext contains all objects and methods (on different abstraction levels) to make operations in the Innovator server. This class provides the context and methods. Amongst other things you will find the Innovator object (with utilities), XML object, Items object and the database object.
    /// </remarks>
    public class CallContext : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CallContext" /> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <exception cref="ArgumentNullException"><paramref name="serviceProvider" /> is <see langword="null" />.</exception>
        internal CallContext(ILifetimeScope serviceProvider) : this(serviceProvider, serviceProvider?.Resolve<IInnovatorContext>())
        {
        }

        /// <summary>
        /// Does not null-check innovatorContext itself; a null context is accepted and leaves
        /// Request, Response and Context null.
        /// </summary>
        internal CallContext(ILifetimeScope serviceProvider, IInnovatorContext innovatorContext)
        {
            // The scope is the only source of every service below, so it is checked before
            // anything else is stored.
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _innovatorContext = innovatorContext;

            // Only the concrete InnovatorContext carries HTTP objects; any other implementation
            // leaves Request, Response and Context null.
            if (_innovatorContext is InnovatorContext context)
            {
                Request = context.Request;
                Response = context.HttpResponse;
                Context = context.HttpContext;
            }
        }

        #region Services

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>The logger.</value>
        public Microsoft.Extensions.Logging.ILogger Logger
        {
            get
            {
                // Created on first use and then reused, so every log entry from this context uses
                // the CallContext category.
                return _logger ?? (_logger = LoggerFactory.CreateLogger<CallContext>());
            }
        }
        private Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Gets the logger factory.
        /// </summary>
        /// <value>The logger factory.</value>
        public Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory
        {
            get
            {
                // The factory is resolved as ArasLoggerFactory, so that concrete type must be
                // registered in the container, not only ILoggerFactory.
                return _loggerFactory ?? (_loggerFactory = this.GetService<ArasLoggerFactory>());
            }
        }
        private Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;

        /// <summary>
        /// Gets the request state.
        /// </summary>
        /// <value>The state.</value>
        public IContextState RequestState
        {
            get
            {
                // Each service getter below resolves at most once per CallContext and caches the
                // result; later registrations in the scope are not seen.
                return _requestState ?? (_requestState = this.GetService<IContextState>());
            }
        }
        private IContextState _requestState;

        /// <summary>
        /// Gets the lifecycle model.
        /// </summary>
        /// <value>The lifecycle.</value>
        public Lifecycle LifeCycle
        {
            get
            {
                return _lifecycle ?? (_lifecycle = this.GetService<Lifecycle>());
            }
        }
        private Lifecycle _lifecycle;

        /// <summary>
        /// Gets the XML object.
        /// </summary>
        /// <value>The XML.</value>
        public XmlProxy XML
        {
            get
            {
                return _xml ?? (_xml = this.GetService<XmlProxy>());
            }
        }
        private XmlProxy _xml;

        /// <summary>
        /// Gets the permissions object.
        /// </summary>
        /// <value>The permissions.</value>
        public Permissions Permissions
        {
            get
            {
                return _permissions ?? (_permissions = this.GetService<Permissions>());
            }
        }

        private Permissions _permissions;

        /// <summary>
        /// Gets the environment attribute module.
        /// </summary>
        /// <value>The <see cref="Aras.Server.Core.AccessControl.Mandatory.IEnvironmentAttributeModule"/> instance.</value>
        public IEnvironmentAttributeModule EnvironmentAttributeModule
        {
            get
            {
                return _environmentAttributeModule ?? (_environmentAttributeModule = this.GetService<IEnvironmentAttributeModule>());
            }
        }
        private IEnvironmentAttributeModule _environmentAttributeModule;

        /// <summary>
        /// Gets the apply item proxy.
        /// </summary>
        /// <value>The apply item.</value>
        public ApplyItemProxy ApplyItem
        {
            get
            {
                return _applyItem ?? (_applyItem = this.GetService<ApplyItemProxy>());
            }
        }
        private ApplyItemProxy _applyItem;

        /// <summary>
        /// Gets the add item proxy.
        /// </summary>
        /// <value>The add item.</value>
        public AddItemProxy AddItem
        {
            get
            {
                return _addItem ?? (_addItem = this.GetService<AddItemProxy>());
            }
        }
        private AddItemProxy _addItem;

        /// <summary>
        /// Gets the database object.
        /// </summary>
        /// <value>The DB.</value>
        public DB DB
        {
            get
            {
                // The cached database object lives as long as this context, so calls through one
                // CallContext share one DB instance.
                return _db ?? (_db = this.GetService<DB>());
            }
        }

        private DB _db;

        /// <summary>
        /// Gets the get item.
        /// </summary>
        /// <value>The get item.</value>
        public GetItemProxy GetItem
        {
            get
            {
                return _getItem ?? (_getItem = this.GetService<GetItemProxy>());
            }
        }
        private GetItemProxy _getItem;

        /// <summary>
        /// Gets the utilities object.
        /// </summary>
        /// <value>The utilities.</value>
        public Utilities Utilities
        {
            get
            {
                return _utilities ?? (_utilities = this.GetService<Utilities>());
            }
        }
        private Utilities _utilities;

        /// <summary>
        /// Gets the variables object.
        /// </summary>
        /// <value>The variables.</value>
        public Variables Variables => _variables ?? (_variables = this.GetService<Variables>());
        private Variables _variables;

        /// <summary>
        /// Gets the update item.
        /// </summary>
        /// <value>The update item.</value>
        public UpdateItemProxy UpdateItem
        {
            get
            {
                return _updateItem ?? (_updateItem = this.GetService<UpdateItemProxy>());
            }
        }
        private UpdateItemProxy _updateItem;

        /// <summary>
        /// Gets the item methods.
        /// </summary>
        /// <value>The item methods.</value>
        public ItemMethods ItemMethods
        {
            get
            {
                return _itemMethods ?? (_itemMethods = this.GetService<ItemMethods>());
            }
        }

        private ItemMethods _itemMethods;

        /// <summary>
        /// Gets the <see cref="ITokenProtectedFunctionsPublicAPI"/> implementation that provide access to functions protected by access token.
        /// </summary>
        /// <value>
        /// The <see cref="ITokenProtectedFunctionsPublicAPI"/> implementation.
        /// </value>
        public ITokenProtectedFunctionsPublicAPI TokenProtectedFunctions
        {
            get
            {
                return _tokenProtectedFunctions ?? (_tokenProtectedFunctions = this.GetService<ITokenProtectedFunctionsPublicAPI>());
            }
        }

        private ITokenProtectedFunctionsPublicAPI _tokenProtectedFunctions;

        /// <summary>
        /// Gets the transformation object.
        /// </summary>
        /// <value>The transformation.</value>
        public Transformation Transformation
        {
            get
            {
                return _transformation ?? (_transformation = this.GetService<Transformation>());
            }
        }
        private Transformation _transformation;

        /// <summary>
        /// Gets the transaction object.
        /// </summary>
        /// <value>The transaction.</value>
        public Transaction Transaction
        {
            get
            {
                // Cached like the other services, so all callers on this context share the same
                // Transaction object.
                return _transaction ?? (_transaction = this.GetService<Transaction>());
            }
        }

        private Transaction _transaction;

        /// <summary>
        /// Gets the export import object.
        /// </summary>
        /// <value>The export import.</value>
        public ExportImport ExportImport
        {
            get
            {
                return _exportImport ?? (_exportImport = this.GetService<ExportImport>());
            }
        }

        private ExportImport _exportImport;

        /// <summary>
        /// Gets the workflow object.
        /// </summary>
        /// <value>The workflow.</value>
        /// <remarks>Gets workflow related methods.</remarks>
        public Workflow Workflow
        {
            get
            {
                return _workflow ?? (_workflow = this.GetService<Workflow>());
            }
        }

        private Workflow _workflow;

        /// <summary>
        /// Gets public cache interface.
        /// </summary>
        /// <value>Cache interface.</value>
        public ICachePublicAPI Cache
        {
            get
            {
                return _cachePublicAPI ?? (_cachePublicAPI = this.GetService<ICachePublicAPI>());
            }
        }

        private ICachePublicAPI _cachePublicAPI;

        /// <summary>
        /// Gets the get item grid.
        /// </summary>
        /// <value>The get item grid.</value>
        public GetItemGrid GetItemGrid
        {
            get
            {
                return _getItemGrid ?? (_getItemGrid = this.GetService<GetItemGrid>());
            }
        }
        private GetItemGrid _getItemGrid;

        /// <summary>
        /// Gets the startup.
        /// </summary>
        /// <value>The startup.</value>
        /// <remarks>
        /// Contains only Obsolete members.
        /// </remarks>
        [Obsolete("Contains only Obsolete members. Obsolete since 14.0.")]
        public Startup Startup
        {
            get
            {
                // Kept only for callers that still use the obsolete Startup members.
                return _startup ?? (_startup = this.GetService<Startup>());
            }
        }
        /// <summary>
        /// Marks the field too, so its use inside this getter raises no obsolete warning of its
        /// own.
        /// </summary>
        [Obsolete]
        private Startup _startup;

        /// <summary>
        /// Gets the email object.
        /// </summary>
        /// <value>The email.</value>
        public Email Email
        {
            get
            {
                return _email ?? (_email = this.GetService<Email>());
            }
        }
        private Email _email;

        /// <summary>
        /// Gets the error lookup.
        /// </summary>
        /// <value>The error lookup.</value>
        public ErrorLookup ErrorLookup
        {
            get
            {
                return _errorLookup ?? (_errorLookup = this.GetService<ErrorLookup>());
            }
        }
        private ErrorLookup _errorLookup;

        /// <summary>
        /// Gets the tasks object.
        /// </summary>
        /// <value>The tasks.</value>
        public Tasks Tasks
        {
            get
            {
                return _tasks ?? (_tasks = this.GetService<Tasks>());
            }
        }
        private Tasks _tasks;

        /// <summary>
        /// Gets the queue processing module.
        /// </summary>
        /// <value>The <see cref="IQueueProcessingModule"/>.</value>
        public IQueueProcessingModule QueueProcessingModule
        {
            get
            {
                return _queueProcessingModule ?? (_queueProcessingModule = this.GetService<IQueueProcessingModule>());
            }
        }

        private IQueueProcessingModule _queueProcessingModule;

        /// <summary>
        /// Gets the identity module.
        /// </summary>
        /// <value>The <see cref="IIdentityModule"/>.</value>
        public IIdentityModule Identity
        {
            get
            {
                return _identity ?? (_identity = this.GetService<IIdentityModule>());
            }
        }
        private IIdentityModule _identity;

        /// <summary>
        /// Gets the unique guid module.
        /// </summary>
        /// <value>The <see cref="GuidModule"/>.</value>
        public GuidModule Guid
        {
            get
            {
                return _guid ?? (_guid = this.GetService<GuidModule>());
            }
        }
        private GuidModule _guid;

        /// <summary>
        /// Gets the server environment.
        /// </summary>
        /// <value>The <see cref="ServerEnvironment"/>.</value>
        public ServerEnvironment ServerEnvironment
        {
            get
            {
                return _serverEnvironment ?? (_serverEnvironment = this.GetService<ServerEnvironment>());
            }
        }
        private ServerEnvironment _serverEnvironment;

        /// <summary>
        /// Gets system event loggger.
        /// </summary>
        /// <value>The system event logger.</value>
        public SystemEventLogger SystemEventLogger
        {
            get { return _systemEventLogger ?? (_systemEventLogger = this.GetService<SystemEventLogger>()); }
        }

        private SystemEventLogger _systemEventLogger;

        /// <summary>
        /// Gets the property validator.
        /// </summary>
        /// <value>The property validator.</value>
        public PropertyValidator PropertyValidator
        {
            get
            {
                return _propertyValidator ?? (_propertyValidator = this.GetService<PropertyValidator>());
            }
        }
        private Aras.Server.Core.PropertyValidator _propertyValidator;

        /// <summary>
        /// Gets the builder of queries.
        /// </summary>
        /// <value>The <see cref="Aras.Server.Core.QueryBuilder.IQueryBuilder"/> instance.</value>
        public Aras.Server.Core.QueryBuilder.IQueryBuilder QueryBuilder => _queryBuilder ?? (_queryBuilder = this.GetService<Aras.Server.Core.QueryBuilder.IQueryBuilder>());
        private Aras.Server.Core.QueryBuilder.IQueryBuilder _queryBuilder;

        /// <summary>
        /// Gets the evaluator object.
        /// </summary>
        /// <value>The evaluator.</value>
        public Aras.Server.Core.Abstractions.IEvaluator Evaluator => _evaluator ?? (_evaluator = this.GetService<Aras.Server.Core.Abstractions.IEvaluator>());
        private Aras.Server.Core.Abstractions.IEvaluator _evaluator;

        /// <summary>
        /// Generic method that returns the service of defined type.
        /// </summary>
        public T GetService<T>() where T : class
        {
            // Resolution errors from Autofac are not caught here, so a missing registration throws
            // to the caller of the property.
            return _serviceProvider.Resolve<T>();
        }

        #endregion

        #region Private
        private readonly IInnovatorContext _innovatorContext;
        private readonly ILifetimeScope _serviceProvider;
        #endregion

        #region IDisposable
        /// <summary>
        /// Intentionally empty: the lifetime scope and the cached services are not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region Http context

        /// <summary>
        /// Gets the application state.
        /// </summary>
        public IInnovatorApplicationState Application
        {
            get
            {
                // Throws NullReferenceException when the context was built with a null
                // innovatorContext.
                return _innovatorContext.Application;
            }
        }

        /// <summary>
        /// Gets the session of the current HTTP context.
        /// </summary>
        public ISession Session
        {
            get
            {
                // Null when there is no HTTP context.
                return Context?.Session;
            }
        }

        /// <summary> Gets the HTTP request. </summary>
        public HttpRequest Request { get; }

        /// <summary> Gets the HTTP response. </summary>
        public HttpResponse Response { get; }

        /// <summary> Gets the HTTP context. </summary>
        public HttpContext Context { get; }
        #endregion
    }
}
