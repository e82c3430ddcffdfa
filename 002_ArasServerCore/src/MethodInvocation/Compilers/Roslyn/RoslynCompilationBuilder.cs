/*
 * Template base that Build drives: it resolves assembly references, maps IsDebug to an
 * optimization level and TreatWarningsAsErrors to a diagnostic level, assembles the preprocessor
 * symbols, and then hands everything to the language-specific CreateCompilation. References come
 * from three sources in order: the payload's list, the language hook, and every file in the "refs"
 * folder under the referenced-assemblies root. Because of that order, an earlier source wins on a
 * duplicate file name.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Aras.Server.Core.MethodInvocation.Compilers.Roslyn
{
    internal abstract class RoslynCompilationBuilder
    {
        /// <summary>
        /// Keyed by file name only, and TryAdd keeps the first path. For example, adding
        /// "C:\bin\Foo.dll" and then "C:\bin\refs\Foo.dll" leaves the first one, so a single
        /// assembly name is referenced once.
        /// </summary>
        protected internal class ReferencesCollection : Dictionary<string, string>
        {
            public void Add(string path)
            {
                var fileName = Path.GetFileName(path);
                TryAdd(fileName, path);
            }
        }

        protected abstract Compilation CreateCompilation(IList<MetadataReference> references, OptimizationLevel optimizationLevel, ReportDiagnostic diagnosticsLevel, IList<string> preprocessorSymbols);

        protected RoslynCompilationBuilder(RoslynCompilationPayload compilationPayload)
        {
            CompilationPayload = compilationPayload;
        }

        protected RoslynCompilationPayload CompilationPayload { get; }

        /// <summary>
        /// Runs after the payload references and before the refs-folder scan, and receives the
        /// "refs" folder path. Anything it adds outranks same-named files in that folder.
        /// </summary>
        protected virtual void AddLanguageTypeSpecificReferences(ReferencesCollection referenceCollection, string referencedAssembliesPath)
        {
        }
        
        public Compilation Build()
        {
            var compilationReferences = GetCompilationReferences();
            var optimizationLevel = CompilationPayload.IsDebug ? OptimizationLevel.Debug : OptimizationLevel.Release;
            // Error promotes every warning to an error. Default leaves each diagnostic at its own
            // severity.
            var diagnosticsLevel = CompilationPayload.TreatWarningsAsErrors ? ReportDiagnostic.Error : ReportDiagnostic.Default;

            var preprocessorSymbols = GetPreprocessorSymbols(optimizationLevel);

            return CreateCompilation(compilationReferences, optimizationLevel, diagnosticsLevel, preprocessorSymbols);
        }
        
        private IList<string> GetPreprocessorSymbols(OptimizationLevel optimization)
        {
            // The base symbols always include TRACE, NETCOREAPP and NET6_0, plus DEBUG for debug
            // builds and RELEASE otherwise.
            var symbols = new List<string>
            {
                "TRACE",
                optimization == OptimizationLevel.Debug ? "DEBUG" : "RELEASE",
                "NETCOREAPP",
                "NET6_0"
            };

            // A null or empty Symbols collection adds nothing.
            if (CompilationPayload.Symbols?.Any() == true)
            {
                symbols.AddRange(CompilationPayload.Symbols);
            }

            return symbols;
        }

        private IList<MetadataReference> GetCompilationReferences()
        {
            return GetAssemblyReferences(CompilationPayload.References, CompilationPayload.ReferencedAssembliesRoot)
                .Values
                .Select(x => MetadataReference.CreateFromFile(x))
                .ToList<MetadataReference>();
        }

        private ReferencesCollection GetAssemblyReferences(IReadOnlyCollection<string> references, string referencedAssembliesRoot)
        {
            var assemblies = new ReferencesCollection();

            var xmlFolder = Path.Combine(referencedAssembliesRoot, "refs");

            // References is enumerated directly, so the payload must have it set before Build
            // runs.
            foreach (var item in references)
            {
                var path = item;

                // An existing rooted path is used as is. Otherwise the name is tried under the
                // root and then under root\refs, and that last path is kept even if no file exists
                // there. For example, "Foo.dll" becomes root\Foo.dll if present, else
                // root\refs\Foo.dll.
                if (!Path.IsPathRooted(path) || !File.Exists(path))
                {
                    path = Path.Combine(referencedAssembliesRoot, item);
                    if (!File.Exists(path))
                    {
                        path = Path.Combine(xmlFolder, item);
                    }
                }

                assemblies.Add(path);
            }

            AddLanguageTypeSpecificReferences(assemblies, xmlFolder);

            // Every top-level file in the refs folder is added, whatever its extension, and
            // Directory.GetFiles throws if the folder does not exist.
            var refFiles = Directory.GetFiles(xmlFolder);
            foreach (var file in refFiles)
            {
                assemblies.Add(file);
            }
        
            return assemblies;
        }
    }
}
