/*
 * Turns a RoslynCompilationPayload into a C# DLL compilation. It parses the payload's source with
 * the latest language version and the given preprocessor symbols, then pairs that single syntax
 * tree with the references and levels that the base class Build computes.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Aras.Server.Core.MethodInvocation.Compilers.Roslyn
{
    internal class CSharpRoslynCompilationBuilder : RoslynCompilationBuilder
    {
        /// <summary>
        /// Specific diagnostic options override generalDiagnosticOption, so these IDs stay
        /// suppressed even when warnings are raised to errors.
        /// </summary>
        private static readonly Dictionary<string, ReportDiagnostic> CSharpDiagnostics = new Dictionary<string, ReportDiagnostic>()
        {
            { "CS1659", ReportDiagnostic.Suppress },
            { "CS1699", ReportDiagnostic.Suppress },
            { "CS1701", ReportDiagnostic.Suppress },
            { "CS1702", ReportDiagnostic.Suppress },
        };
        public CSharpRoslynCompilationBuilder(RoslynCompilationPayload compilationPayload) : base(compilationPayload)
        {
        }

        protected override Compilation CreateCompilation(IList<MetadataReference> references, OptimizationLevel optimizationLevel, ReportDiagnostic diagnosticsLevel, IList<string> preprocessorSymbols)
        {
            // Warning level 4 reports the full standard warning set. diagnosticsLevel is either
            // Error, when warnings are treated as errors, or Default.
            var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                warningLevel: 4,
                specificDiagnosticOptions: CSharpDiagnostics,
                optimizationLevel: optimizationLevel,
                generalDiagnosticOption: diagnosticsLevel);

            // With DocumentationMode.Parse, XML doc comments are parsed without the documentation
            // diagnostics that Diagnose mode would report.
            var parseOptions = new CSharpParseOptions(LanguageVersion.Latest, DocumentationMode.Parse, SourceCodeKind.Regular, preprocessorSymbols);
            // The syntax tree gets the payload's .cs path and UTF-8 encoding, so diagnostics name
            // that file and the text has an encoding for debug information.
            var sourceCode = CSharpSyntaxTree.ParseText(CompilationPayload.SourceCode, parseOptions, CompilationPayload.SourceCodePath, Encoding.UTF8);

            // The compilation holds exactly one syntax tree, so all method code must be in the
            // payload's single SourceCode string.
            var compilation = CSharpCompilation.Create(CompilationPayload.AssemblyName, new[] { sourceCode }, references, compilationOptions);

            return compilation;
        }
    }
}
