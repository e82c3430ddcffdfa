using Microsoft.CodeAnalysis.Diagnostics;

namespace Aras.Server.Core
{
    /// <summary>
    /// Compiles and also collects the diagnostics from the attached analyzers.
    /// </summary>
    internal class RoslynServerMethodWithAnalyzersCompiler : RoslynServerMethodCompiler
    {
        private readonly CompilationWithAnalyzers _compilationWithAnalyzers;

        public RoslynServerMethodWithAnalyzersCompiler(CompilationWithAnalyzers compilation, ServerMethodCompilationOptions compilationOptions)
            : base(compilation?.Compilation, compilationOptions)
        {
            _compilationWithAnalyzers = compilation;
        }

        public override RoslynServerMethodCompilationResult Compile()
        {
            // GetAnalyzerDiagnosticsAsync should be called even when emitResult is not success, because this method triggers all calculations for static analyzer
            // and waits for them to complete in "GetAnalyzerDiagnosticsAsync"
            var emitResult = DoCompile(this._compilationWithAnalyzers.Compilation, out var outputAssemblyBytes, out var outputPdbBytes);
            var analyzerDiagnostics = this._compilationWithAnalyzers.GetAnalyzerDiagnosticsAsync().Result;
            // Analyzer diagnostics come first, then the compiler's emit diagnostics; Success
            // reflects emit only, so analyzer errors do not clear it.
            return new RoslynServerMethodCompilationResult(emitResult, analyzerDiagnostics.AddRange(emitResult.Diagnostics), outputAssemblyBytes, outputPdbBytes);
        }
    }
}
