/*
 * Walks an exception and its chain of inner exceptions recursively, and returns true as soon as
 * any of them is a DBSnapshotIsolationLevelException.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Aras.Server.Core.Exceptions.SnapshotExceptions;

internal static class SnapshotExceptionExtensions
{
    public static bool IsSnapshotIsolationLevelProblem(this Exception exception)
    {
        if (exception is DBSnapshotIsolationLevelException)
        {
            return true;
        }

        if (exception.InnerException == null)
        {
            return false;
        }

        return IsSnapshotIsolationLevelProblem(exception.InnerException);
    }
}
