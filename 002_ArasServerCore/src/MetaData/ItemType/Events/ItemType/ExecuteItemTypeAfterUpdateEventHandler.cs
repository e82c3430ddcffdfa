/*
 * Clears cached RelationshipType entries tied to each updated ItemType. For each id, it gathers
 * the RelationshipTypes from both cache lookups, turns them into ids and clears each entry by id.
 * An empty id list does nothing.
 */
using System;
using System.Linq;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal sealed class ExecuteItemTypeAfterUpdateEventHandler : IActionHandler<ExecuteItemTypeAfterUpdateEvent>
    {
        private readonly IInnovatorDatabase _innovatorDatabase;
        private readonly ICache _cache;
        private readonly ICacheRelationshipType _cacheRelationshipType;

        public ExecuteItemTypeAfterUpdateEventHandler(
            IDatabase db, ICache cache, ICacheRelationshipType cacheRelationshipType)
        {
            _innovatorDatabase = db.InnDatabase;
            _cache = cache;
            _cacheRelationshipType = cacheRelationshipType;
        }

        public void Invoke(ExecuteItemTypeAfterUpdateEvent action)
        {
            foreach (var idToUpdate in action.IdsToUpdate)
            {
                var localRelTypesList = Enumerable.Empty<RelationshipTypeInfo>();
                var relTypesList = _cacheRelationshipType.GetRelTypesList(idToUpdate, true);
                // A null list from the cache lookup is treated as empty, so the concatenation
                // never fails on null.
                var allRelTypesList = localRelTypesList.Concat(relTypesList ?? Enumerable.Empty<RelationshipTypeInfo>());
                relTypesList = _cacheRelationshipType.GetUsedasRelTypesList(idToUpdate);
                // The ids are cleared in reverse of the collected order: lookup lists [A, B] and
                // [C] clear C, then B, then A. Duplicates are cleared twice.
                var aggregatedIdList = allRelTypesList
                    .Concat(relTypesList ?? Enumerable.Empty<RelationshipTypeInfo>())
#pragma warning disable CC0011 // Convert 'Select' expressions to method references where possible
                    .Select(r => r.Id).Reverse();
#pragma warning restore CC0011 // Convert 'Select' expressions to method references where possible
                foreach (var id in aggregatedIdList)
                {
                    // Entries are cleared under the "RelationshipType" type by id.
                    _cache.ClearCachedItemById("RelationshipType", id);
                }
            }
        }
    }
}
