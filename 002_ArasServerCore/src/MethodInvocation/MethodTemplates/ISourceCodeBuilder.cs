namespace Aras.Server.Core.MethodInvocation.MethodTemplates
{
    /// <summary>
    /// Builds the source code of a server method from its template.
    /// </summary>
    internal interface ISourceCodeBuilder
    {
        /// <summary>
        /// Finalizes <see cref="ServerMethodAssemblyInfo"/> object by filling up all missing fields together with a source code that is used in a CSharp-compilation
        /// </summary>
        void BuildSourceCode(ServerMethodAssemblyInfo assemblyInfo, CacheMethodInfo method);
    }
}
