/*
 * Carries everything one Roslyn build needs: the language, names, source text, reference root and
 * flags. Output file paths are derived from the temp directory and the assembly name. All values
 * are fixed at construction except References and Symbols, which are set afterwards.
 */
using System.Collections.Generic;
using System.IO;

namespace Aras.Server.Core.MethodInvocation.Compilers.Roslyn
{
    internal class RoslynCompilationPayload
    {
        /// <summary>
        /// isDebug is optional and defaults to a release build.
        /// </summary>
        public RoslynCompilationPayload(string language, string assemblyName, string assemblyTempDirectory,
            string sourceCode, string referencedAssembliesRoot, bool treatWarningsAsErrors, bool isDebug = false)
        {
            Language = language;
            AssemblyName = assemblyName;
            AssemblyTempDirectory = assemblyTempDirectory;
            SourceCode = sourceCode;
            ReferencedAssembliesRoot = referencedAssembliesRoot;
            TreatWarningsAsErrors = treatWarningsAsErrors;
            IsDebug = isDebug;
        }

        public string Language { get; }
        public bool IsDebug { get; }
        public bool TreatWarningsAsErrors { get; }
        public string AssemblyName { get; }
        public string AssemblyTempDirectory { get; }
        public string SourceCode { get; }
        public string ReferencedAssembliesRoot { get; }
        /// <summary>
        /// The three paths differ only by extension. For example, directory "C:\tmp" and name "M1"
        /// give C:\tmp\M1.cs, C:\tmp\M1.dll and C:\tmp\M1.pdb.
        /// </summary>
        public string SourceCodePath => Path.Combine(AssemblyTempDirectory, AssemblyName + ".cs");
        public string AssemblyPath => Path.Combine(AssemblyTempDirectory, AssemblyName + ".dll");
        public string SymbolsPath => Path.Combine(AssemblyTempDirectory, AssemblyName + ".pdb");
        /// <summary>
        /// Must be assigned before the compilation builder runs, because reference resolution
        /// enumerates it without a null check.
        /// </summary>
        public IReadOnlyCollection<string> References { get; set; }
        /// <summary>
        /// May stay null, since symbol gathering tolerates a null or empty collection.
        /// </summary>
        public IReadOnlyCollection<string> Symbols { get; set; }
    }
}
