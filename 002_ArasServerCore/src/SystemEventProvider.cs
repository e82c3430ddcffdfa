/*
 * Hands out SystemEvent objects per event kind, building each one from the services injected once
 * into the provider. When the request context has an Items store, each object is cached there
 * under 'SystemEvent_' plus the event name, so repeated lookups against the same context reuse one
 * instance. Without that store, a new object is built on every call. All built objects share the
 * same logger.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class SystemEventProvider : ISystemEventProvider
    {
        private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheMethod _cacheMethod;
        private readonly ICacheSystemEvent _cacheSystemEvent;
        private readonly IInnovatorContext _context;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IGuidModule _guid;
        private readonly IIdentityModule _identity;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly ITransactionManager _transactionManager;
        private readonly ILogger<SystemEvent> _logger;

        public SystemEventProvider(
            ICacheInnovatorVariables cacheInnovatorVariables,
            ICacheItemType cacheItemType,
            ICacheMethod cacheMethod,
            ICacheSystemEvent cacheSystemEvent,
            IInnovatorContext context,
            IDatabase database,
            IErrorLookup errorLookup,
            IGuidModule guid,
            IIdentityModule identity,
            IMethodEvaluator methodEvaluator,
            ITransactionManager transactionManager,
            ILoggerFactory loggerFactory)
        {
            _cacheInnovatorVariables = cacheInnovatorVariables;
            _cacheItemType = cacheItemType;
            _cacheMethod = cacheMethod;
            _cacheSystemEvent = cacheSystemEvent;
            _context = context;
            _database = database;
            _errorLookup = errorLookup;
            _guid = guid;
            _identity = identity;
            _methodEvaluator = methodEvaluator;
            _transactionManager = transactionManager;
            // The logger is created under the SystemEvent category and passed to every event
            // object this provider builds.
            _logger = loggerFactory.CreateLogger<SystemEvent>();
        }

        public ISystemEvent this[EventSpecificData eventSpecificData]
        {
            get
            {
                // For an enum value named X the key is 'SystemEvent_X', so each event kind gets
                // its own cache slot.
                string key = $"SystemEvent_{eventSpecificData}";
                // With no items store nothing can be cached, so each call gets a fresh instance.
                if (_context.Items == null)
                {
                    return new SystemEvent(_context, _database, _cacheInnovatorVariables, _cacheItemType, _cacheMethod, _cacheSystemEvent, _errorLookup, _methodEvaluator, _identity, _guid, eventSpecificData, _transactionManager, _logger);
                }
                else
                {
                    object item = _context.Items[key];
                    // The first request for a kind builds the object and stores it, and later
                    // requests for that kind return the stored one.
                    if (item == null)
                    {
                        SystemEvent logger = new SystemEvent(_context, _database, _cacheInnovatorVariables, _cacheItemType, _cacheMethod, _cacheSystemEvent, _errorLookup, _methodEvaluator, _identity, _guid, eventSpecificData, _transactionManager, _logger);
                        _context.Items[key] = logger;
                        return logger;
                    }
                    else
                    {
                        // The cast throws InvalidCastException if something other than a
                        // SystemEvent is stored under this key.
                        return (SystemEvent)item;
                    }
                }
            }
        }
    }
}
