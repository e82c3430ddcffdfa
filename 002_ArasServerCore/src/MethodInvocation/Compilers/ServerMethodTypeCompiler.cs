/*
 * Resolves a method id to its cached info, compiles it across the event variants and returns the
 * type named in the best summary.
 */
using System;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    internal class ServerMethodTypeCompiler : IServerMethodTypeCompiler
    {
        private readonly ICacheMethod _cacheMethod;
        private readonly IBestResultsServerMethodCompiler _bestResultsServerMethodCompiler;

        public ServerMethodTypeCompiler(ICacheMethod cacheMethod, IBestResultsServerMethodCompiler bestResultsServerMethodCompiler)
        {
            _cacheMethod = cacheMethod;
            _bestResultsServerMethodCompiler = bestResultsServerMethodCompiler;
        }

        public Type DoCompile(string methodId)
        {
            var method = _cacheMethod.GetMethodInfo(methodId);
            var bestCompilationResult = _bestResultsServerMethodCompiler.GetBestCompilationResults(method);

            // If even the best build failed, an exception is thrown with its errors joined by
            // CRLF.
            if (!bestCompilationResult.Successful)
                throw new ApplicationException(string.Join("\r\n", bestCompilationResult.Errors));

            // Assembly.GetType(string) returns null rather than throwing when the name is not
            // found.
            return bestCompilationResult.Assembly.GetType(bestCompilationResult.TypeName);
        }
    }
}
