/*
 * Starts an action on a TaskFactory and can attach a continuation that logs every exception the
 * task faults with. Both paths use no cancellation token and the current scheduler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal static class TaskFactoryExtensions
    {
        internal static Task StartNew(this TaskFactory taskFactory, Action action, bool logUnhandledException, Microsoft.Extensions.Logging.ILogger logger, TaskCreationOptions creationOptions = TaskCreationOptions.PreferFairness)
        {
            if (!logUnhandledException)
            {
                return taskFactory.StartNew(action, CancellationToken.None, creationOptions, TaskScheduler.Current);
            }

            Task actionTask = taskFactory.StartNew(action, CancellationToken.None, creationOptions, TaskScheduler.Current);
            // The continuation runs only when the task faults, and reading ant.Exception marks the
            // exception as observed. The original task is returned, not the continuation, so
            // callers can still see the fault.
            actionTask.ContinueWith(ant => LogAggregatedException(ant.Exception, logger), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Current);
            return actionTask;
        }

        private static void LogAggregatedException(AggregateException aex, Microsoft.Extensions.Logging.ILogger logger)
        {
            // Flatten unwraps nested AggregateExceptions, so each leaf exception is logged once.
            foreach (var ex in aex.Flatten().InnerExceptions)
            {
                logger.UnhandledException(ex, "Exception");
            }
        }
    }
}
