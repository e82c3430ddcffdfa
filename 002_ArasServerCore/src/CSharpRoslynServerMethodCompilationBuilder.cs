/*
 * Turns one C# server method's source into an in-memory Roslyn compilation. The base class's Build
 * works out references, optimization level, warning level and preprocessor symbols, then calls
 * CreateCompilation here. CreateCompilation parses CompilationOptions.AssemblyInfo.SourceCode into
 * a single syntax tree and wraps it in a DLL compilation named after the assembly.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Aras.Server.Core
{
    internal class CSharpRoslynServerMethodCompilationBuilder : RoslynServerMethodCompilationBuilder
    {
        /// <summary>
        /// The IDs listed here are silenced whatever generalDiagnosticOption is set to, so they
        /// stay quiet even when TreatWarningsAsErrors raises every other warning to an error.
        /// </summary>
        private static readonly Dictionary<string, ReportDiagnostic> CSharpDiagnostics = new Dictionary<string, ReportDiagnostic>
        {
            { "CS1659", ReportDiagnostic.Suppress },
            { "CS1699", ReportDiagnostic.Suppress },
            { "CS1701", ReportDiagnostic.Suppress },
            { "CS1702", ReportDiagnostic.Suppress }
        };

        public CSharpRoslynServerMethodCompilationBuilder(ServerMethodCompilationOptions compilationConfig)
            : base(compilationConfig)
        {
        }

        protected override Compilation CreateCompilation(IList<MetadataReference> references, OptimizationLevel optimizationLevel, ReportDiagnostic diagnosticsLevel, IList<string> preprocessorSymbols)
        {
            CSharpCompilationOptions compilationOptions = new CSharpCompilationOptions(
                outputKind: OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: optimizationLevel,
                generalDiagnosticOption: diagnosticsLevel,
                specificDiagnosticOptions: CSharpDiagnostics
                );

            // Preview allows any language feature the loaded Roslyn supports. The symbols come
            // from the base class: a release build gets TRACE, RELEASE, NETCOREAPP and
            // NETCOREAPP3_1.
            var parseOptions = new CSharpParseOptions(languageVersion: LanguageVersion.Preview, preprocessorSymbols: preprocessorSymbols);
            // SourceCodePath becomes the tree's file path, which the compiler also uses for the
            // embedded source in debug builds, so diagnostics and PDB entries point at the same
            // name.
            var syntaxTree = CSharpSyntaxTree.ParseText(CompilationOptions.AssemblyInfo.SourceCode, parseOptions, CompilationOptions.SourceCodePath, Encoding.UTF8);

            var compilation = CSharpCompilation.Create(CompilationOptions.AssemblyInfo.AssemblyName, new[] { syntaxTree }, references, compilationOptions);
            return compilation;
        }
    }
}
