/*
 * Implements IInnovatorServerConfigProvider by returning InnovatorServerConfig.GetServerConfig()
 * on each GetConfig call.
 */
using Aras.Server.Core.Configuration;

namespace Aras.Server.Core.Configuration
{
    internal class InnovatorServerConfigProvider : IInnovatorServerConfigProvider
    {
        public IInnovatorServerConfig GetConfig() => InnovatorServerConfig.GetServerConfig();
    }
}
