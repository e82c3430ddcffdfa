/*
 * Picks the language builder for a method, builds its Compilation, and returns a compiler,
 * attaching static analyzers when that language has any. Analyzers are loaded once from
 * bin/CodeAnalysis/Aras.Analyzers.dll into a static map that all factory instances share. If that
 * file is missing, the map is empty and every method gets the plain RoslynServerMethodCompiler.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Aras.Server.Core
{
    internal class RoslynServerMethodCompilerFactory : IRoslynServerMethodCompilerFactory
    {
        private readonly IServerEnvironment _serverEnvironment;

        private static Dictionary<CompilableServerMethodType, ImmutableArray<DiagnosticAnalyzer>> _analyzersMap;

        public RoslynServerMethodCompilerFactory(IServerEnvironment serverEnvironment)
        {
            _serverEnvironment = serverEnvironment;
        }

        public IRoslynServerMethodCompiler Create(ServerMethodCompilationOptions compilationOptions)
        {
            Compilation compilation;
            switch (compilationOptions.AssemblyInfo.MethodType)
            {
                case CompilableServerMethodType.CSharp:
                    compilation = new CSharpRoslynServerMethodCompilationBuilder(compilationOptions).Build();
                    break;
                case CompilableServerMethodType.VisualBasic:
                    compilation = new VisualBasicRoslynServerMethodCompilationBuilder(compilationOptions).Build();
                    break;
                default:
                    // Any method type other than CSharp or VisualBasic is rejected before
                    // analyzers are loaded.
                    throw new ArgumentOutOfRangeException(nameof(compilationOptions.AssemblyInfo.MethodType));
            }

            var analyzers = GetAnalyzers(compilationOptions.AssemblyInfo.MethodType);

            if (analyzers.Any())
            {
                // With analyzers attached, the compiler emits the inner compilation, waits for the
                // analyzer diagnostics, and merges them with the emit diagnostics.
                return new RoslynServerMethodWithAnalyzersCompiler(compilation.WithAnalyzers(analyzers), compilationOptions);
            }

            return new RoslynServerMethodCompiler(compilation, compilationOptions);
        }

        private ImmutableArray<DiagnosticAnalyzer> GetAnalyzers(CompilableServerMethodType methodType)
        {
            // The first call fills the static map. Later calls from any instance reuse it, even if
            // the analyzer file is added or replaced afterwards.
            if (_analyzersMap == null)
            {
                var binariesLocation = _serverEnvironment.ServerMapPath("bin");
                InitAnalyzers(binariesLocation);
            }

            // A method type with no entry gets an empty array, which sends Create to the plain
            // compiler.
            return _analyzersMap.TryGetValue(methodType, out var analyzers) ? analyzers : ImmutableArray<DiagnosticAnalyzer>.Empty;
        }

        private static void InitAnalyzers(string binariesLocation)
        {
            var analyserAssemblyPath = Path.Combine(binariesLocation, "CodeAnalysis", "Aras.Analyzers.dll");
            if (File.Exists(analyserAssemblyPath))
            {
                // The reference uses the file's full path. One file supplies separate C# and
                // Visual Basic analyzer lists.
                var analyzersRef = new AnalyzerFileReference(Path.GetFullPath(analyserAssemblyPath), new AnalyzerAssemblyLoader());
                var csAnalyzers = analyzersRef.GetAnalyzers(LanguageNames.CSharp);
                var vbAnalyzers = analyzersRef.GetAnalyzers(LanguageNames.VisualBasic);
                _analyzersMap = new Dictionary<CompilableServerMethodType, ImmutableArray<DiagnosticAnalyzer>>
                {
                { CompilableServerMethodType.CSharp, csAnalyzers },
                { CompilableServerMethodType.VisualBasic, vbAnalyzers }
                };
            }
            else
            {
                _analyzersMap = new Dictionary<CompilableServerMethodType, ImmutableArray<DiagnosticAnalyzer>>(capacity: 0);
            }
        }

        /// <summary>
        /// Loads analyzer assemblies with Assembly.LoadFrom and ignores any dependency locations
        /// that Roslyn registers.
        /// </summary>
        private class AnalyzerAssemblyLoader : IAnalyzerAssemblyLoader
        {
            #region Implementation of IAnalyzerAssemblyLoader

            public void AddDependencyLocation(string fullPath)
            {
                //nothing
            }

            public Assembly LoadFromPath(string fullPath)
            {
                return Assembly.LoadFrom(fullPath);
            }

            #endregion
        }
    }
}
