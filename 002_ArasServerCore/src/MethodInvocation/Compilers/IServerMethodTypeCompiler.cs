using System;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    internal interface IServerMethodTypeCompiler
    {
        /// <summary>
        /// Builds C# code and compiles it into .NET assembly.
        /// </summary>
        /// <param name="methodId">Method identifier.</param>
        /// <returns>.NET type related to C# method.</returns>
        Type DoCompile(string methodId);
    }
}
