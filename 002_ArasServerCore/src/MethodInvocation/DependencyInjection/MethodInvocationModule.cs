/*
 * Registers the method-invocation services with Autofac. Every service except
 * CachedMethodExecutionFactory gets one instance per lifetime scope, so within a scope the type
 * compiler, best-results compiler, method compiler, configuration builder and Roslyn
 * implementation share the same collaborators. CachedMethodExecutionFactory is a single
 * container-wide instance.
 */
using Autofac;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MethodInvocation.Compilers;
using Aras.Server.Core.MethodInvocation.Compilers.Roslyn;
using Aras.Server.Core.MethodInvocation.MethodConfig;
using Aras.Server.Core.MethodInvocation.MethodExecution;
using Aras.Server.Core.MethodInvocation.MethodTemplates;
using MethodEvaluator = Aras.IOME.MethodEvaluator;

namespace Aras.Server.Core.MethodInvocation.DependencyInjection
{
    internal sealed class MethodInvocationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Registered as its concrete type, which is how ServerMethodCompiler receives it. It
            // is built once per scope, so config values are read again for each new scope.
            builder.RegisterType<ServerMethodCompilerOptions>()
                .InstancePerLifetimeScope();

            builder.RegisterType<ServerMethodInfoProvider>()
                .As<IServerMethodInfoProvider>()
                .InstancePerLifetimeScope();

            builder.RegisterType<CachedMethodConfigReader>()
                .As<IMethodConfigReader>()
                .InstancePerLifetimeScope();

            builder.RegisterType<MethodTemplateProvider>()
                .As<IMethodTemplateProvider>()
                .InstancePerLifetimeScope();

            builder.RegisterType<SourceCodeBuilder>()
                .As<ISourceCodeBuilder>()
                .InstancePerLifetimeScope();

            builder.RegisterType<MethodConfigSettings>()
                .As<IMethodConfigSettings>()
                .InstancePerLifetimeScope();

            builder.RegisterType<MethodConfigAccessor>()
                .As<IMethodConfigAccessor>()
                .InstancePerLifetimeScope();

            builder.RegisterType<CompilationConfigurationBuilder>()
                .As<ICompilationConfigurationBuilder>()
                .InstancePerLifetimeScope();

            builder.RegisterType<ServerMethodCompiler>()
                .As<IServerMethodCompiler>()
                .InstancePerLifetimeScope();

            builder.RegisterType<BestResultsServerMethodCompiler>()
                .As<IBestResultsServerMethodCompiler>()
                .InstancePerLifetimeScope();

            builder.RegisterType<ServerMethodTypeCompiler>()
                .As<IServerMethodTypeCompiler>()
                .InstancePerLifetimeScope();

            builder.RegisterType<MethodEvaluatorImpl>()
                .As<IMethodEvaluatorImpl>()
                .InstancePerLifetimeScope();

            // MethodEvaluator is the Aras.IOME type aliased in the usings, exposed through the
            // internal IMethodEvaluator interface.
            builder.RegisterType<MethodEvaluator>()
                .As<Abstractions.Internal.IMethodEvaluator>()
                .InstancePerLifetimeScope();

            builder.RegisterType<RoslynServerMethodCompilerFactory>()
                .As<IRoslynServerMethodCompilerFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<RoslynServerMethodCompilerImpl>()
                .As<IServerMethodCompilerImpl>()
                .InstancePerLifetimeScope();

            // A single instance is shared by all lifetime scopes for the container's lifetime,
            // unlike the per-scope registrations above.
            builder.RegisterType<CachedMethodExecutionFactory>()
                .As<IMethodExecutionFactory>()
                .SingleInstance();
        }
    }
}
