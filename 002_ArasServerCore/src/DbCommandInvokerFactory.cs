/*
 * Builds invokers: a plain one that runs a command in its own transaction, or an exclusive one
 * bound to a lock key that shares this factory's logger. Every call returns a new invoker.
 */
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class DbCommandInvokerFactory : IDbCommandInvokerFactory
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public DbCommandInvokerFactory(ILogger<DbCommandInvokerFactory> logger)
        {
            _logger = logger;
        }
        
        public IDbCommandInvoker CreateDbCommandInvoker()
        {
            return new DbCommandInvoker();
        }
        
        public IDbCommandInvoker CreateExclusiveDbCommandInvoker(string lockKey)
        {
            return new ExclusiveDbCommandInvoker(_logger, lockKey);
        }
    }
}
