namespace Aras.Server.Core.MethodInvocation.Compilers
{
    /// <summary>
    /// Compiles the source prepared for one server method into assembly bytes.
    /// </summary>
    internal interface IServerMethodCompilerImpl
    {
        RoslynServerMethodCompilationResult Compile(ServerMethodCompilationOptions compilationOptions);
    }
}
