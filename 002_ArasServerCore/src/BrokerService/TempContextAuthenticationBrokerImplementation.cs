using Aras.IOM.OAuth;
using Aras.IOM.ServerExtensions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;

#nullable enable
namespace Aras.Server.Core.BrokerService
{
    /// <summary>
    /// We need a custom TempContextAuthenticationBroker, as we shouldn't use the http context for managing user/pass/database info.
    /// </summary>
    internal class TempContextAuthenticationBrokerImplementation : AuthenticationBrokerImplementation
    {
        /// <summary>
        /// Adds no behaviour of its own. It forwards every dependency to the base in the same order
        /// and fixes isTempContextUsed to true.
        /// </summary>
        public TempContextAuthenticationBrokerImplementation(
            IInnovatorContext contextII,
            ILogonUserInfo logonUserInfo,
            IDatabase database,
            IInnovatorServerConfig serverConfig,
            Aras.Common.Cryptography.ISymmetricAlgorithms algorithms,
            ICacheIdentity cacheIdentity,
            IPermissionsProvider permissionsProvider,
            ICacheItemType cacheItemType,
            IPermissions permissions,
            IDiscoveryDocumentProvider documentProvider,
            ITokenProviderFactory tokenProviderFactory) :
            base(contextII, logonUserInfo, database, serverConfig, algorithms, cacheIdentity, permissionsProvider, cacheItemType, permissions, documentProvider, tokenProviderFactory,
                 isTempContextUsed: true)
        {
        }
    }
}
