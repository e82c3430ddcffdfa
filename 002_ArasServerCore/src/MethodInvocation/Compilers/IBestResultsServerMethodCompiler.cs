/*
 * Declares a one-method contract that takes a cached method's description and returns the
 * compilation summary judged the best result for it.
 */
using Aras.OAuth.Model;
using Aras.Server.Core.Interfaces;
using System.Security.Cryptography;
using Microsoft.CodeAnalysis;
using System.Collections.Concurrent;
using System.Runtime.Loader;
using Aras.IOME;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    internal interface IBestResultsServerMethodCompiler
    {
        CompilationSummary GetBestCompilationResults(CacheMethodInfo method);
    }
}
