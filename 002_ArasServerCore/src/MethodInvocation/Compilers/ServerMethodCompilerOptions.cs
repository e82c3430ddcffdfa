/*
 * Reads the method-assembly caching settings from server config once, at construction.
 */
using System;
using System.Globalization;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    internal class ServerMethodCompilerOptions
    {
        public ServerMethodCompilerOptions(IInnovatorServerConfig config)
        {
            // bool.Parse accepts only "true" or "false" without regard to case, and throws on
            // anything else.
            CacheMethodAssemblies = bool.Parse(
                (string)config.GetOperatingParameter("MethodCacheAssembly", "true"));

            // The default of 4320 minutes is 72 hours. The value is parsed with the invariant
            // culture, and a non-integer value throws.
            MethodAssembliesCacheExpiration = TimeSpan.FromMinutes(
                int.Parse((string)config.GetOperatingParameter("MethodCacheAssemblyExpirationInMinutes", "4320"), CultureInfo.InvariantCulture));
        }

        public bool CacheMethodAssemblies { get; }

        public TimeSpan MethodAssembliesCacheExpiration { get; }
    }
}
