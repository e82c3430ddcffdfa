using System;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;

namespace Aras.Server.Core.DBClasses
{
    /// <summary>
    /// Detects snapshot isolation failures and reissues the current request under a forced
    /// isolation level.
    /// </summary>
    internal class DbIsolationLevelManager : IDbIsolationLevelManager
    {
        private readonly ICoreLogger _logger;
        private readonly IInnovatorSession _innovatorSession;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly ICache _cache;
        private readonly HttpContextBase _httpContextBase;

        internal DbIsolationLevelManager(ICoreLogger logger, IInnovatorSession innovatorSession, IServerEnvironment serverEnvironment, ICache cache, HttpContextBase httpContextBase)
        {
            _logger = logger;
            _innovatorSession = innovatorSession;
            _serverEnvironment = serverEnvironment;
            _cache = cache;
            _httpContextBase = httpContextBase;
        }

        /// <summary>
        /// Walks the InnerException chain recursively; true if any link is
        /// DBSnapshotIsolationLevelException. A null exception throws NullReferenceException.
        /// </summary>
        public bool IsSnapshotIsolationLevelProblem(Exception exception)
        {
            if (exception is DBSnapshotIsolationLevelException)
            {
                return true;
            }

            if (exception.InnerException == null)
            {
                return false;
            }

            /* It is possible that this info is wrapped in several exceptions, so I check inner of inner one and so on
             * Example:
             * Innovator Exception -> Database Exception ... -> Database Snapshot Isolation Level Exception
             */
            return IsSnapshotIsolationLevelProblem(exception.InnerException);
        }

        /// <summary>
        /// Returns normally only when the failure is not a snapshot isolation problem; otherwise it
        /// transfers the request and never returns normally.
        /// </summary>
        public void RestartRequestWithReadCommittedIsolationLevelIfRequired(Exception exception)
        {
            if (!IsSnapshotIsolationLevelProblem(exception))
            {
                return;
            }

            // We should initialize logger explicitly because error handler are used out of base logger owner methods
            if (_logger.IsReadyToLog == false)
            {
                LoggerSettings settings = LoggerSettingsHelper.CreateSettings(_serverEnvironment.ServerConfig);
                _logger.DebugLogSetup(_innovatorSession.ArasSessionId, settings);
            }

            // CYA for rare cases.
            _logger.debuglog("RepeatRequestInReadCommittedIsolationLevel", "Cause: " + exception);

            // We should rollback all caches to drop possible contamination after error (such as source control cache)
            _cache.RollBackAllServerCaches();

            /* Use Server.Transfer to transamites the current request to new context with new http headers.*/
            RestartRequestWithForcedIsolationLevel(IsolationLevel.ReadCommitted);
        }

        private void RestartRequestWithForcedIsolationLevel(IsolationLevel isolationLevel)
        {
            string uri = VirtualPathUtility.ToAppRelative(_httpContextBase.Request.Path);
            string httpMethod = _httpContextBase.Request.HttpMethod;
            NameValueCollection preserveRequestHttpHeaders = new NameValueCollection(_httpContextBase.Request.Headers);
            // The restarted request reads this header to pick its isolation level, here
            // "ReadCommitted".
            preserveRequestHttpHeaders["Aras-Set-Isolation-Level"] = isolationLevel.ToString();

            // Marks the request as already restarted, so the second pass can be told apart from
            // the first.
            preserveRequestHttpHeaders["Aras-Request-Processing-Was-Internally-Restarted"] = "DbIsolationLevelManager-Switch-To-ReadCommitted";
            _httpContextBase.Response.Headers["Aras-Internal-Response-Was-Ended"] = "DbIsolationLevelManager";

            // TransferRequest with preserveForm true reissues the same path and method with the
            // edited headers. Response.End then aborts the current request by throwing
            // ThreadAbortException.
            _httpContextBase.Server.TransferRequest(uri, true, httpMethod, preserveRequestHttpHeaders);
            _httpContextBase.Response.End();

            // Reached only if Response.End returned without aborting the thread.
            throw new InvalidOperationException("RestartRequestWithForcedIsolationLevel failed to cancel current request because execution can be cancelled only during certain periods defined by ASP.NET.");
        }
    }
}
