// Stand-in for the separately shipped derived-relationships module (assembly Aras.DerivedRelationships),
// which is not here. The core loads that assembly by name and asks its creator for the change tracker
// of each request; this creator hands back the core's own tracker that does nothing, so requests run
// and derived relationships are not kept up to date.
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.External.DerivedRelationships;
using Microsoft.Extensions.Logging;

namespace Aras.DerivedRelationships
{
    internal sealed class ChangeTrackerCreator : IDerivedRelationshipsChangeTrackerCreator
    {
        public IDerivedRelationshipsChangeTracker CreateChangeTracker(ICache cache, IServerConnection serverConnection,
            IGetItem getItem, ICacheProperties cacheProperties, IXProperties xProperties, ICacheLifecycle cacheLifecycle,
            IGuidModule guidModule, IDatabase database, IErrorLookup errorLookup, ICacheItemType cacheItemType, II18NHelper i18NHelper,
            IPermissions permissions, ILoggerFactory loggerFactory, IRevisions revisions, ILogonUserInfo logonUserInfo, IInnovatorVariables variables, IMethodEvaluator methodEvaluator,
            ISessionI18nProvider sessionI18NProvider)
        {
            return new ChangeTrackerBaseStub();
        }
    }
}
