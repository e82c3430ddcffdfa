using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core;

namespace Aras.Server.Security
{
    /// <summary>
    /// Encapsulates retrieving a list of all available identities by using both
    /// members data structure, predefined IDs and an alias identities set.
    /// </summary>
    internal class IdentityCollectionProvider
    {
        private const int SysIdentitiesCount = 8;

        private static readonly IList<string> SystemIdentities = new List<string>(SysIdentitiesCount)
        {
            SysIdentities.Creator,
            SysIdentities.Manager,
            SysIdentities.Owner,
            SysIdentities.Team,
            SysIdentities.TeamGuest,
            SysIdentities.TeamManager,
            SysIdentities.TeamMember,
            SysIdentities.World
        };

        private readonly MembersInfo _membersInfo;

        internal IdentityCollectionProvider(MembersInfo membersInfo)
        {
            _membersInfo = membersInfo;
        }

        internal IdentityCollectionProvider(ICacheIdentity cache)
        {
            if (cache == null)
                throw new ArgumentNullException(nameof(cache));

            _membersInfo = cache.GetMembers();
        }

        /// <summary>
        /// Walks membership breadth-first. Going from related to source yields the groups that
        /// contain the ids, and World is always added; going the other way yields members. The
        /// result keeps the input ids first, in order, followed by the new ids in sorted order.
        /// </summary>
        internal List<string> GetIdentitiesCollectionFromMembers(IList<string> aliasIdentityIds, bool fromRelatedToSourceDirection)
        {
            var identities = aliasIdentityIds.Distinct().ToList();

            if (fromRelatedToSourceDirection && !identities.Contains(SysIdentities.World))
                identities.Add(SysIdentities.World);

            if (identities.Count > 0)
            {
                // save original collection
                List<string> source = new List<string>(identities);
                var mapping = fromRelatedToSourceDirection ? _membersInfo.ByRelatedId : _membersInfo.BySourceId;
                var idsToProcess = new List<string>(identities);
                while (idsToProcess.Count != 0)
                {
                    var ids = new List<string>();
                    foreach (var id in idsToProcess)
                    {
                        if (mapping.TryGetValue(id, out var recordSet))
                        {
                            ids.AddRange(recordSet
                                .Where(rec => rec.IsActive)
                                .Select(rec => fromRelatedToSourceDirection ? rec.SourceId : rec.RelatedId)
                                .Distinct());
                        }
                    }

                    // remove duplicates from the returned list that are already in the mergedIds to prevent cycles
                    ids.RemoveAll(newId => identities.Contains(newId));
                    ids = ids.Distinct().ToList();
                    identities.AddRange(ids);
                    idsToProcess = ids;
                }

                // remove original list elements to sort only new ones
                identities.RemoveRange(0, source.Count);
                identities.Sort();

                // add original collection to beginning
                identities.InsertRange(0, source);
            }

            return identities;
        }

        /// <summary>
        /// Get identities with members descendants.
        /// </summary>
        /// <param name="identityIds">Source identity Ids</param>
        /// <returns>List of descendant identity Ids.</returns>
        /// <remarks>For idenity-to-identity Members only.</remarks>
        internal IList<string> GetDescendantIdentityIdsImplementation(string[] identityIds)
        {
            if (identityIds == null)
                throw new ArgumentNullException(nameof(identityIds));

            // System identities have no explicit membership to walk, so they are rejected here.
            if (identityIds.Any(item => SystemIdentities.Contains(item)))
                throw new NotImplementedException();

            return GetIdentitiesCollectionFromMembers(identityIds, false)
                .FindAll(item => !Array.Exists(identityIds, existed => string.Equals(existed, item, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Get identities with members ancestors.
        /// </summary>
        /// <param name="identityIds">Source identity Ids</param>
        /// <returns>List of ancestor identity Ids.</returns>
        /// <remarks>For idenity-to-identity Members only.</remarks>
        internal IList<string> GetAncestorIdentityIdsImplementation(string[] identityIds)
        {
            if (identityIds == null)
                throw new ArgumentNullException(nameof(identityIds));

            if (identityIds.Any(item => SystemIdentities.Contains(item)))
                throw new NotImplementedException();

            // World is removed because every identity inherits it and it is not a real member
            // ancestor.
            return GetIdentitiesCollectionFromMembers(identityIds, true)
                .FindAll(item => !Array.Exists(identityIds, existed => string.Equals(existed, item, StringComparison.Ordinal)) && !string.Equals(item, SysIdentities.World, StringComparison.Ordinal));
        }
    }
}
