/*
 * Declares a factory that builds an IDerivedRelationshipsChangeTracker from server services handed
 * in by the caller.
 */
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IDerivedRelationshipsChangeTrackerCreator
    {
        /// <summary>
        /// All eighteen dependencies arrive as parameters on each call, so the caller chooses the
        /// cache, connection, database, logger factory and other services that the new tracker
        /// uses.
        /// </summary>
        IDerivedRelationshipsChangeTracker CreateChangeTracker(ICache cache, IServerConnection serverConnection,
            IGetItem getItem, ICacheProperties cacheProperties, IXProperties xProperties, ICacheLifecycle cacheLifecycle,
            IGuidModule guidModule, Aras.Server.Core.IDatabase database, IErrorLookup errorLookup, ICacheItemType cacheItemType, II18NHelper i18NHelper,
            IPermissions permissions,  Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, IRevisions revisions, ILogonUserInfo logonUserInfo, IInnovatorVariables variables, IMethodEvaluator methodEvaluator,
            ISessionI18nProvider sessionI18NProvider);
    }
}
