/*
 * Compiles one cached method against each EventSpecificData value that has a method interface,
 * asking the injected IServerMethodCompiler with throwOnError false so that a failed build comes
 * back as a summary instead of an exception. The best summary seen so far is kept as the result.
 * If no value has an interface, CompilationSummary.Empty is returned.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    /// <summary>
    /// Compiles a method once per EventSpecificData value that has a method interface and keeps
    /// the build with the fewest errors, then the fewest warnings.
    /// </summary>
    internal class BestResultsServerMethodCompiler : IBestResultsServerMethodCompiler
    {
        private readonly IServerMethodCompiler _serverMethodCompiler;

        public BestResultsServerMethodCompiler(IServerMethodCompiler serverMethodCompiler)
        {
            _serverMethodCompiler = serverMethodCompiler;
        }

        public CompilationSummary GetBestCompilationResults(CacheMethodInfo method)
        {
            var result = CompilationSummary.Empty;
            // Both minimums start at int.MaxValue, so the first summary compiled always replaces
            // Empty.
            int minErrorsCount = int.MaxValue;
            int minWarningsCount = int.MaxValue;

            foreach (EventSpecificData eventSpecificData in Enum.GetValues(typeof(EventSpecificData)))
            {
                if (!ServerMethodInfoProvider.HasMethodInterface(eventSpecificData))
                {
                    continue;
                }

                var compilationSummary = _serverMethodCompiler.CompileMethod(method, eventSpecificData, throwOnError: false);
                var errorsCount = compilationSummary.Errors.Count;
                var warningsCount = compilationSummary.Warnings.Count;
                // Strict less-than lets an earlier enum value win a full tie. For example, builds
                // of (2 errors, 1 warning) and then (2, 0) keep the second, while (2, 0) and then
                // (2, 0) keep the first.
                if (errorsCount < minErrorsCount || (errorsCount == minErrorsCount && warningsCount < minWarningsCount))
                {
                    minErrorsCount = errorsCount;
                    minWarningsCount = warningsCount;
                    result = compilationSummary;
                }
                
                if (minErrorsCount == 0 && minWarningsCount == 0)
                {
                    break;
                }

                // Any build with no errors ends the loop, even one with warnings, so the remaining
                // event values are not compiled or compared.
                if (minErrorsCount == 0)
                {
                    break;
                }
            }

            return result;
        }
    }
}
