/*
 * Builds a Polly policy that retries a SqlException only when one of its error numbers is in a
 * list read from the ARAS_INNOVATOR_TRANSIENT_ERROR_NUMBERS environment variable. That variable is
 * parsed once, when the type is first used. If no numbers are configured, the policy is a no-op.
 * Otherwise it retries up to four times, waiting 5, 8, 16 and 32 seconds, and logs each retry with
 * the error numbers and the delay.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.DBClasses.LoggerExtensions;
using Microsoft.Data.SqlClient;
using Polly;

namespace Aras.Server.Core.DBClasses;

internal sealed class RetrySqlObjectProvider : IRetryObjectProvider
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    private static readonly IReadOnlyCollection<System.TimeSpan> RetryDelays = new List<System.TimeSpan>
    {
        System.TimeSpan.FromSeconds(5),
        System.TimeSpan.FromSeconds(8),
        System.TimeSpan.FromSeconds(16),
        System.TimeSpan.FromSeconds(32)
    };

    /// <summary>
    /// A parse failure here surfaces as a TypeInitializationException, because this runs in the
    /// static initializer.
    /// </summary>
    private static readonly IReadOnlyCollection<int> TransientErrorNumbers = ParseTransientErrorNumbers(System.Environment.GetEnvironmentVariable("ARAS_INNOVATOR_TRANSIENT_ERROR_NUMBERS"));

    public RetrySqlObjectProvider(Microsoft.Extensions.Logging.ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The value must be digits separated by bare commas. "1,2" gives [1, 2], but "1, 2" or "1,,2"
    /// throws FormatException, because NumberStyles.None allows no whitespace, no sign and no empty
    /// entry.
    /// </summary>
    internal static IReadOnlyCollection<int> ParseTransientErrorNumbers(string transientErrorNumbersString)
    {
        if(string.IsNullOrEmpty(transientErrorNumbersString))
            return System.Array.Empty<int>();
        
        return transientErrorNumbersString.Split(',')
            .Select(n => int.Parse(n, NumberStyles.None, CultureInfo.InvariantCulture))
            .ToList();
    }

    public Polly.Policy GetRetryObject()
    {
        return GetRetryObjectForTransientSqlException(DefaultLogAction);
    }

    private static Polly.Policy GetRetryObjectForTransientSqlException(System.Action<System.Exception, System.TimeSpan> reactionOnException)
    {
        if (TransientErrorNumbers.Count == 0)
        {
            return Polly.Policy.NoOp();
        }

        return Polly.Policy.Handle<SqlException>(e => e != null && IsTransient(e))
            .WaitAndRetry(RetryDelays, reactionOnException);
    }

    private void DefaultLogAction(System.Exception ex, System.TimeSpan ts)
    {
        // The cast holds because the policy handles only SqlException.
        var sqlException = (SqlException)ex;
        var sqlErrorNumbersMessage = string.Join(",", GetErrors(sqlException));

        _logger.TransientSqlInfo(ex, sqlErrorNumbersMessage, ts);
    }

    private static bool IsTransient(SqlException ex)
    {
        // One matching number among all the errors carried by the exception is enough to retry.
        return GetErrors(ex).Intersect(TransientErrorNumbers).Any();
    }

    private static IEnumerable<int> GetErrors(SqlException ex)
    {
        return ex.Errors.Cast<SqlError>().Select(e => e.Number);
    }
}
