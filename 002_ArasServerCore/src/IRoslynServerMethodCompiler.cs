/*
 * Declares the compile step and a factory that turns ServerMethodCompilationOptions into a ready
 * compiler that keeps those options.
 */
namespace Aras.Server.Core
{
    internal interface IRoslynServerMethodCompiler
    {
        ServerMethodCompilationOptions CompilationOptions { get; }
        RoslynServerMethodCompilationResult Compile();
    }

    internal interface IRoslynServerMethodCompilerFactory
    {
        IRoslynServerMethodCompiler Create(ServerMethodCompilationOptions compilationOptions);
    }
}
