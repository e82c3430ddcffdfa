using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    /// <summary>
    /// The outcome of compiling one server method: the loaded assembly when it built, and the
    /// error and warning texts of the compiler.
    /// </summary>
    internal class CompilationSummary
    {
        /// <summary>
        /// Nothing compiled: not successful, with no errors and no warnings.
        /// </summary>
        internal static CompilationSummary Empty => new CompilationSummary();

        private CompilationSummary()
        {
            Errors = Array.Empty<string>();
            Warnings = Array.Empty<string>();
        }

        internal CompilationSummary(RoslynServerMethodCompilationResult compilationResult, Assembly assembly, string typeName, int methodOffset)
        {
            Successful = compilationResult.Success;
            Assembly = assembly;
            TypeName = typeName;
            MethodOffset = methodOffset;
            Errors = Messages(compilationResult, DiagnosticSeverity.Error);
            Warnings = Messages(compilationResult, DiagnosticSeverity.Warning);
        }

        internal bool Successful { get; }

        internal Assembly Assembly { get; }

        internal string TypeName { get; }

        internal int MethodOffset { get; }

        internal IList<string> Errors { get; }

        internal IList<string> Warnings { get; }

        /// <summary>
        /// Set when the summary is served from the assembly cache instead of a new build.
        /// </summary>
        internal bool IsCached { get; set; }

        private static IList<string> Messages(RoslynServerMethodCompilationResult compilationResult, DiagnosticSeverity severity)
        {
            return (compilationResult.Diagnostics ?? Array.Empty<Diagnostic>())
                .Where(d => d.Severity == severity)
                .Select(d => d.ToString())
                .ToList();
        }
    }
}
