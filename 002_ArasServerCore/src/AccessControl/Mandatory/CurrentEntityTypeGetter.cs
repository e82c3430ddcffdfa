/*
 * Maps a query item alias to the CurrentUser or CurrentItem entity type using a case-sensitive
 * ordinal comparison. Any other alias, including null, throws InvalidOperationException naming the
 * alias.
 */
using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal static class CurrentEntityTypeGetter
    {
        internal const string UserQueryItemAlias = "CurrentUser";
        internal const string ItemQueryItemAlias = "CurrentItem";

        internal static CurrentEntityType GetEntityType(string queryItemAlias)
        {
            if (UserQueryItemAlias.Equals(queryItemAlias, StringComparison.Ordinal))
            {
                return CurrentEntityType.CurrentUser;
            }

            if (ItemQueryItemAlias.Equals(queryItemAlias, StringComparison.Ordinal))
            {
                return CurrentEntityType.CurrentItem;
            }

            throw new InvalidOperationException(
                FormattableString.Invariant($"Unknown alias: {queryItemAlias}"));
        }
    }
}
