/*
 * Holds the shared steps for turning a server method's source into a Roslyn Compilation;
 * subclasses supply the language-specific parse and compilation options. Build derives the
 * optimization level and general diagnostic option from CompilationOptions, gathers metadata
 * references and preprocessor symbols, and hands them to CreateCompilation. References are added
 * in a fixed order: the method config's ReferencedAssemblies list, then the subclass hook, then
 * every file in the refs folder, then method-specific extras. ReferencesCollection keeps only the
 * first path per file name, so this order decides which copy wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.CodeAnalysis;

namespace Aras.Server.Core
{
    internal abstract class RoslynServerMethodCompilationBuilder
    {
        /// <summary>
        /// Keys are bare file names, so TryAdd keeps the first path seen for each name. For
        /// example, if the method config resolves Foo.dll to the local folder, a later refs/Foo.dll
        /// is skipped.
        /// </summary>
        protected internal class ReferencesCollection : Dictionary<string, string>
        {
            public void Add(string path)
            {
                string fileName = Path.GetFileName(path);
                this.TryAdd(fileName, path);
            }
        }

        /// <summary>
        /// Method ids that get the CMF public API reference, matched without regard to case.
        /// </summary>
        private static readonly string[] CmfMethods =
        {
            "cmf_addElement",
            "cmf_getElement",
            "cmf_getDocument",
            "cmf_updateElement",
            "cmf_deleteElement"
        };

        /// <summary>
        /// These two logging entries are written with $(binpath). AddMandatoryReferences strips
        /// that prefix from them so they are resolved like bare file names.
        /// </summary>
        private const string LogReferenceAssemblyPath = "$(binpath)/Microsoft.Extensions.Logging.Abstractions.dll";
        private const string LoggingReferenceAssemblyPath = "$(binpath)/Microsoft.Extensions.Logging.dll";
        protected RoslynServerMethodCompilationBuilder(ServerMethodCompilationOptions compilationConfig)
        {
            CompilationOptions = compilationConfig;
        }

        protected ServerMethodCompilationOptions CompilationOptions { get; }
        protected abstract Compilation CreateCompilation(IList<MetadataReference> references, OptimizationLevel optimizationLevel, ReportDiagnostic diagnosticsLevel, IList<string> preprocessorSymbols);

        /// <summary>
        /// Lets a language add references before the refs folder is scanned, so its entries win
        /// over same-named refs files. The default does nothing.
        /// </summary>
        protected virtual void AddLanguageTypeSpecificReferences(ReferencesCollection referenceCollection, string referencedAssembliesPath)
        {

        }

        public Compilation Build()
        {
            var compilationReferences = GetCompilationReferences();
            // IsDebug selects Debug optimization and the DEBUG symbol. TreatWarningsAsErrors
            // raises warnings to errors, except the IDs each subclass suppresses.
            var optimizationLevel = CompilationOptions.IsDebug ? OptimizationLevel.Debug : OptimizationLevel.Release;
            var diagnosticsLevel = CompilationOptions.TreatWarningsAsErrors ? ReportDiagnostic.Error : ReportDiagnostic.Default;
            var preprocessorSymbols = GetPreprocessorSymbols(optimizationLevel);

            return CreateCompilation(compilationReferences, optimizationLevel, diagnosticsLevel, preprocessorSymbols);
        }

        private IList<string> GetPreprocessorSymbols(OptimizationLevel optimization)
        {
            // For example, a release build of a method with event data yields TRACE, RELEASE,
            // NETCOREAPP, NETCOREAPP3_1 and EventDataIsAvailable.
            var preprocessorSymbols = new List<string>
            {
                "TRACE",
                optimization == OptimizationLevel.Debug ? "DEBUG" : "RELEASE",
                "NETCOREAPP",
                "NETCOREAPP3_1"
            };

            if (CompilationOptions.AssemblyInfo.HasEventSpecificData)
            {
                preprocessorSymbols.Add("EventDataIsAvailable");
            }

            return preprocessorSymbols;
        }

        private IList<MetadataReference> GetCompilationReferences()
        {
            var referenceCollection = new ReferencesCollection();

            AddMandatoryReferences(referenceCollection, CompilationOptions.AssemblyInfo.MethodConfig, CompilationOptions.ReferencedAssembliesLocation);
            AddAdditionalReferences(referenceCollection, CompilationOptions.AssemblyInfo.MethodId, CompilationOptions.AssemblyInfo.MethodTemplateName, CompilationOptions.ReferencedAssembliesLocation);

            // Only the kept paths are used, so each distinct file name yields exactly one file
            // reference.
            return referenceCollection.Values.Select(x => MetadataReference.CreateFromFile(x)).ToList<MetadataReference>();
        }

        private void AddMandatoryReferences(ReferencesCollection referenceCollection, XmlNode methodConfig, string referencedAssembliesPath)
        {
            var baseRefsPath = Path.Combine(referencedAssembliesPath, "refs");

            // Each name node's text is either a path starting with $(binpath), meaning the
            // referenced assemblies folder, or a bare file name.
            var referencedAssemlies = methodConfig.SelectNodes("/MethodConfig/ReferencedAssemblies/name");
            foreach (var referencedAssembly in referencedAssemlies)
            {
                var assemblyPath = ((XmlNode)referencedAssembly).InnerText;
                //$(binpath)/Microsoft.Extensions.Logging.Abstractions.dll -> points to bin path so does not exist in refs, manual redirect is required
                if (assemblyPath.Equals(LogReferenceAssemblyPath, StringComparison.OrdinalIgnoreCase)
                    || assemblyPath.Equals(LoggingReferenceAssemblyPath, StringComparison.OrdinalIgnoreCase))
                {
                    // For example, $(binpath)/Microsoft.Extensions.Logging.dll becomes
                    // Microsoft.Extensions.Logging.dll and then takes the else branch below: the
                    // local folder if the file exists there, otherwise refs.
                    assemblyPath = assemblyPath.Remove(0, "$(binpath)/".Length);
                }

                string finalPath;
                // Contains and Replace compare case-sensitively here, unlike the two checks above,
                // so only the exact token $(binpath) is expanded.
                if (assemblyPath.Contains("$(binpath)"))
                {
                    finalPath = assemblyPath.Replace("$(binpath)", referencedAssembliesPath);
                }
                else
                {
                    //first attempt -> search for local referenced assembly, if not found - treat as public assembly
                    var absolutePath = Path.Combine(referencedAssembliesPath, assemblyPath);
                    // A bare name X.dll resolves to folder/X.dll when that file exists, and
                    // otherwise to folder/refs/X.dll without checking whether the refs copy
                    // exists.
                    finalPath = File.Exists(absolutePath) ? absolutePath : Path.Combine(baseRefsPath, assemblyPath);
                }

                referenceCollection.Add(finalPath);
            }

            AddLanguageTypeSpecificReferences(referenceCollection, baseRefsPath);

            // Every file in refs is added last, so names already resolved above keep their paths.
            // Directory.GetFiles throws if the refs folder does not exist.
            foreach (var refFile in Directory.GetFiles(baseRefsPath))
            {
                referenceCollection.Add(refFile);
            }
        }

        // Some methods requires special references we should manually add
        private static void AddAdditionalReferences(ReferencesCollection referenceCollection, string methodName, string templateName, string referencedAssembliesPath)
        {
            //TreeGridView data and QueryBulder access
            if (string.Equals(methodName, "rb_IntegrationTests", StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateName, "CSharp:Aras.TreeGridView.BuilderMethod", StringComparison.OrdinalIgnoreCase))
            {
                // rb_IntegrationTests gets both TreeGridView and QueryBuilder, while a method
                // built from the TreeGridView builder template gets only TreeGridView. methodName
                // receives AssemblyInfo.MethodId, and every match ignores case.
                referenceCollection.Add(Path.Combine(referencedAssembliesPath, "Aras.TreeGridView.dll"));
                if (string.Equals(methodName, "rb_IntegrationTests", StringComparison.OrdinalIgnoreCase))
                {
                    referenceCollection.Add(Path.Combine(referencedAssembliesPath, "Aras.QueryBuilder.dll"));
                }
            }

            // Methods built from the EventHandler<T> template also get the derived relationships
            // API.
            if (string.Equals(templateName, "CSharp:Aras.Public.Events.EventHandler<T>", StringComparison.OrdinalIgnoreCase))
            {
                referenceCollection.Add(Path.Combine(referencedAssembliesPath, "Aras.DerivedRelationships.Api.dll"));
            }

            //all cmf methods
            if (CmfMethods.Contains(methodName, StringComparer.OrdinalIgnoreCase))
            {
                referenceCollection.Add(Path.Combine(referencedAssembliesPath, "Aras.CMF.PublicAPI.dll"));
            }
        }
    }
}
