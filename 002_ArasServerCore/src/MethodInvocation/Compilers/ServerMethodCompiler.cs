/*
 * Compiles a server method for one event variant and caches successful results. It first looks up
 * the assembly info and builds a cache key. On a miss it generates the source, gets compile
 * options, runs the compiler implementation and loads the emitted bytes into an Assembly, which is
 * wrapped in a CompilationSummary. Only successful summaries are cached, and only when
 * ServerMethodCompilerOptions allows it. A static constructor hooks assembly resolution once per
 * process, so dependencies of loaded method assemblies can be found next to the application.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Reflection;
using System.Runtime.Loader;
using System.IO;
using Aras.Server.Core.MethodInvocation.MethodTemplates;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    internal class ServerMethodCompiler : IServerMethodCompiler
    {
        static ServerMethodCompiler()
        {
            // When default resolution fails, the requested name plus ".dll" is loaded from the
            // application base directory. LoadFromAssemblyPath throws if that file is missing.
            AssemblyLoadContext.Default.Resolving += (context, assembly) => {
                var assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly.Name + ".dll");

                return context.LoadFromAssemblyPath(assemblyPath);
            };
        }
        private readonly IServerMethodInfoProvider _serverMethodInfoProvider;
        private readonly ISourceCodeBuilder _sourceCodeBuilder;
        private readonly IServerMethodCompilerImpl _serverMethodCompilerImpl;
        private readonly IMethodConfigSettings _methodConfigSettings;
        private readonly ICompilationConfigurationBuilder _compilationConfigurationBuilder;
        private readonly IDatabase _database;
        private readonly ServerMethodCompilerOptions _options;

        public ServerMethodCompiler(
            IServerMethodInfoProvider serverMethodInfoProvider, 
            ISourceCodeBuilder sourceCodeBuilder,
            IServerMethodCompilerImpl serverMethodCompilerImpl, 
            IMethodConfigSettings methodConfigSettings, 
            ICompilationConfigurationBuilder compilationConfigurationBuilder, 
            IDatabase database, 
            ServerMethodCompilerOptions options)
        {
            _serverMethodInfoProvider = serverMethodInfoProvider;
            _sourceCodeBuilder = sourceCodeBuilder;
            _serverMethodCompilerImpl = serverMethodCompilerImpl;
            _methodConfigSettings = methodConfigSettings;
            _compilationConfigurationBuilder = compilationConfigurationBuilder;
            _database = database;
            _options = options;
        }

        public CompilationSummary CompileMethod(CacheMethodInfo method, EventSpecificData eventSpecificData, bool throwOnError)
        {
            var serverMethodAssemblyInfo = _serverMethodInfoProvider.GetAssemblyInfo(method, eventSpecificData);

            // The key is made of the database name, type name, method type and interface name,
            // separated by '#'. The same method compiled for another database or interface gets
            // its own entry.
            var cacheKey = $"ASSEMBLY#{_database.DatabaseName}#{serverMethodAssemblyInfo.TypeName}#{serverMethodAssemblyInfo.MethodType}#{serverMethodAssemblyInfo.InterfaceName}";

            CompilationSummary cachedResult;
            if ((cachedResult = MethodEvaluatorCacheHelper.Get<CompilationSummary>(cacheKey)) != null)
            {
                // The flag is set on the cached instance itself, so every later reader of this
                // entry sees IsCached as true.
                cachedResult.IsCached = true;
                return cachedResult;
            }

            CompilationSummary summary;
            // Compile always runs first. The exception is thrown only when the build failed and
            // the caller asked for throwing, and its message lists each error on its own line.
            if (!(summary = this.Compile(method, serverMethodAssemblyInfo)).Successful & throwOnError)
            {
                throw new ApplicationException($"Compilation failed for Method '{method.Name}' id='{method.Id}' due to following error(s):" + "\r\n" + string.Join("\r\n", summary.Errors));
            }

            // Failed builds are never cached, so the next request for a failing method compiles it
            // again.
            if (_options.CacheMethodAssemblies && summary.Successful)
            {
                MethodEvaluatorCacheHelper.Add(cacheKey, summary, _methodConfigSettings.GetMethodConfigName());
            }

            return summary;
        }

        private CompilationSummary Compile(CacheMethodInfo method, ServerMethodAssemblyInfo assemblyInfo)
        {
            // The source is built before the options are computed and the compiler runs, and both
            // later steps take the same assemblyInfo.
            _sourceCodeBuilder.BuildSourceCode(assemblyInfo, method);

            var compilationConfig = _compilationConfigurationBuilder.GetCompilationConfiguration(assemblyInfo, method);

            Assembly compiledAssembly = null;
            var compilationResult = _serverMethodCompilerImpl.Compile(compilationConfig);
            if (compilationResult.Success)
            {
                // The assembly is loaded from raw bytes together with its PDB, so each successful
                // compile loads a new assembly instance.
                compiledAssembly = Assembly.Load(compilationResult.AssemblyContent, compilationResult.AssemblyPdbContent);
            }

            // A summary is produced even on failure, with a null assembly and the compiler's
            // errors.
            var result = new CompilationSummary(compilationResult,
                compiledAssembly,
                compilationConfig.AssemblyInfo.TypeName,
                compilationConfig.AssemblyInfo.MethodOffset);

            return result;
        }
    }
}
