/*
 * Builds the Visual Basic counterpart of the C# compilation. The base class supplies references,
 * optimization level, warning level and preprocessor symbols; this class adds
 * Microsoft.VisualBasic.dll and fixes the language options. The source is parsed into a single
 * syntax tree under SourceCodePath and compiled to a DLL named after the assembly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;

namespace Aras.Server.Core
{
    internal class VisualBasicRoslynServerMethodCompilationBuilder : RoslynServerMethodCompilationBuilder
    {
        /// <summary>
        /// The ID listed here is suppressed even when warnings are raised to errors.
        /// </summary>
        private static readonly Dictionary<string, ReportDiagnostic> VisualBasicDiagnostics = new Dictionary<string, ReportDiagnostic>
        {
            { "CS41008", ReportDiagnostic.Suppress }
        };

        public VisualBasicRoslynServerMethodCompilationBuilder(ServerMethodCompilationOptions compilationConfig)
            : base(compilationConfig)
        {
        }

        protected override void AddLanguageTypeSpecificReferences(ReferencesCollection referenceCollection, string referencedAssembliesPath)
        {
            // referencedAssembliesPath is the refs folder passed in by the base class. Because
            // this path is added before the folder scan, the same refs file is not added a second
            // time.
            referenceCollection.Add($"{Path.Combine(referencedAssembliesPath, @"Microsoft.VisualBasic.dll")}");
        }

        protected override Compilation CreateCompilation(IList<MetadataReference> references, OptimizationLevel optimizationLevel, ReportDiagnostic diagnosticsLevel, IList<string> preprocessorSymbols)
        {
            // Option Strict off allows implicit narrowing and late binding, Option Explicit
            // requires declarations, and Option Infer allows inferred local types. Text compare is
            // off, so string comparison is binary, and integer overflow is checked. The VB runtime
            // is not embedded, so it comes from the referenced Microsoft.VisualBasic.dll.
            var compilationOptions = new VisualBasicCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                moduleName: null,
                mainTypeName: null,
                scriptClassName: "Script",
                globalImports: null,
                rootNamespace: null,
                optionStrict: OptionStrict.Off,
                optionInfer: true,
                optionExplicit: true,
                optionCompareText: false,
                parseOptions: null,
                embedVbCoreRuntime: false,
                optimizationLevel: optimizationLevel,
                checkOverflow: true,
                cryptoKeyContainer: null,
                cryptoKeyFile: null,
                cryptoPublicKey: default,
                delaySign: null,
                platform: Microsoft.CodeAnalysis.Platform.AnyCpu,
                generalDiagnosticOption: diagnosticsLevel,
                specificDiagnosticOptions: VisualBasicDiagnostics,
                concurrentBuild: true,
                deterministic: false,
                xmlReferenceResolver: null,
                sourceReferenceResolver: null,
                metadataReferenceResolver: null,
                assemblyIdentityComparer: null,
                strongNameProvider: null,
                publicSign: false,
                reportSuppressedDiagnostics: false,
                metadataImportOptions: MetadataImportOptions.Public);

            // VB conditional constants carry values, so each base symbol is defined with the value
            // 1; for example, DEBUG = 1 in a debug build.
            var parseOptions = new VisualBasicParseOptions(
                languageVersion: LanguageVersion.Latest,
                documentationMode: DocumentationMode.Parse,
                kind: SourceCodeKind.Regular,
                preprocessorSymbols: preprocessorSymbols.Select(x => new KeyValuePair<string, object>(x, 1)));

            var syntaxTree = VisualBasicSyntaxTree.ParseText(CompilationOptions.AssemblyInfo.SourceCode, parseOptions, CompilationOptions.SourceCodePath, Encoding.UTF8);

            var compilation = VisualBasicCompilation.Create(CompilationOptions.AssemblyInfo.AssemblyName, new[] { syntaxTree }, references, compilationOptions);
            return compilation;
        }
    }
}
