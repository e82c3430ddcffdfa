using System.IO;

namespace Aras.Server.Core
{
    /// <summary>
    /// How one server method assembly is compiled. The files written for debugging are named
    /// after the assembly, in AssemblyTempDirectory.
    /// </summary>
    internal class ServerMethodCompilationOptions
    {
        public ServerMethodCompilationOptions(ServerMethodAssemblyInfo assemblyInfo)
        {
            AssemblyInfo = assemblyInfo;
        }

        public ServerMethodAssemblyInfo AssemblyInfo { get; }

        public bool TreatWarningsAsErrors { get; set; }

        public bool IsDebug { get; set; }

        public string AssemblyTempDirectory { get; set; }

        public string ReferencedAssembliesLocation { get; set; }

        public string AssemblyPath => Path.Combine(AssemblyTempDirectory, AssemblyInfo.AssemblyName + ".dll");

        public string AssemblySymbolsPath => Path.Combine(AssemblyTempDirectory, AssemblyInfo.AssemblyName + ".pdb");

        public string SourceCodePath => Path.Combine(AssemblyTempDirectory, AssemblyInfo.AssemblyName
            + (AssemblyInfo.MethodType == CompilableServerMethodType.VisualBasic ? ".vb" : ".cs"));
    }
}
