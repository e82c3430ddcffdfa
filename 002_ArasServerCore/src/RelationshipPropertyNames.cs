/*
 * Property name constants for relationships: sort_order and source_id.
 */
using System;

namespace Aras.Server.Core
{
    internal static class RelationshipPropertyNames
    {
        internal const String SortOrder = "sort_order";
        internal const String SourceId = "source_id";
    }
}
