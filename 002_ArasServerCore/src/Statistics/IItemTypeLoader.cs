/*
 * Loads lightweight info for item types and for relationship types as two separate sequences.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Statistics
{
    internal interface IItemTypeLoader
    {
        IEnumerable<ItemTypeLiteInfo> LoadItemTypeInfos();
        IEnumerable<RelationshipTypeLiteInfo> LoadRelationshipTypeInfos();
    }
}
