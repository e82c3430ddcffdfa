/*
 * Resolves the method configuration file path from the method_config operating parameter, or from
 * method-config.xml when it is unset, mapped to a server path.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core.MethodInvocation
{
    internal sealed class MethodConfigSettings : IMethodConfigSettings
    {
        private readonly IServerEnvironment _serverEnvironment;

        public MethodConfigSettings(IServerEnvironment serverEnvironment)
        {
            _serverEnvironment = serverEnvironment;
        }

        public string GetMethodConfigName()
        {
            var configFileName = Conversions.ToString(_serverEnvironment.ServerConfig
                .GetOperatingParameter("method_config", "method-config.xml"));

            // The cached reader both reads this path and watches it for cache eviction.
            return _serverEnvironment.ServerMapPath(configFileName);
        }
    }
}
