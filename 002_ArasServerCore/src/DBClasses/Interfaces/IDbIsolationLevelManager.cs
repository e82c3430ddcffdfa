/*
 * Declares an exception check and a restart that DbIsolationLevelManager performs only when that
 * check succeeds.
 */
using System;

namespace Aras.Server.Core.DBClasses.Interfaces
{
    internal interface IDbIsolationLevelManager
    {
        void RestartRequestWithReadCommittedIsolationLevelIfRequired(Exception exception);

        bool IsSnapshotIsolationLevelProblem(Exception exception);
    }
}
