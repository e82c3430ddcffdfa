namespace Aras.Server.Core.MethodInvocation.Compilers.Roslyn
{
    /// <summary>
    /// Compiles with the Roslyn compiler that the factory picks for the method's language.
    /// </summary>
    internal class RoslynServerMethodCompilerImpl : IServerMethodCompilerImpl
    {
        private readonly IRoslynServerMethodCompilerFactory _compilerFactory;

        public RoslynServerMethodCompilerImpl(IRoslynServerMethodCompilerFactory compilerFactory)
        {
            _compilerFactory = compilerFactory;
        }

        public RoslynServerMethodCompilationResult Compile(ServerMethodCompilationOptions compilationOptions)
        {
            return _compilerFactory.Create(compilationOptions).Compile();
        }
    }
}
