using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// The SQL that reads, for the items whose ids are in @itemIds, the identities that see each
    /// of them under MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess (columns ItemId and
    /// SOURCE_IDENTITY_ID): the source identities of the active user visibility rules that reach
    /// the item, as in <see cref="CurrentItemHasUserVisibilityPolicyAccessCodeGenerator"/>, and the
    /// identities that always see it (a user its own alias identity, an identity itself, a
    /// non-alias identity World).
    /// </summary>
    internal static class UserVisibilityPolicySql
    {
        private const string Rules =
            "FROM innovator.[UVP_USERVISIBILITYRULE] uvr\r\n" +
            "INNER JOIN innovator.[UNIDR_RELATIONSHIP] unidr_item ON\r\n" +
            "\tunidr_item.DESTINATION_ID = uvr.ACCESS_IDENTITY_ID AND\r\n" +
            "\tunidr_item.DR_RELATIONSHIP_ID = 'D54BFC482F8C4FC89E2C44C35479D789'\r\n";

        private const string ItemIds = "(SELECT ID FROM innovator.GenerateTableOfIDs(@itemIds))";

        /// <exception cref="NotSupportedException">The item type is not User, Identity or Alias.</exception>
        internal static string Get(string itemTypeName)
        {
            if (itemTypeName.Equals("User", StringComparison.OrdinalIgnoreCase))
            {
                return "SELECT unidr_item.DEPARTURE_ID ItemId, uvr.SOURCE_IDENTITY_ID\r\n" + Rules +
                       "WHERE uvr.IS_ACTIVE = '1' AND unidr_item.DEPARTURE_ID IN " + ItemIds + "\r\n" +
                       "UNION ALL\r\n" +
                       "SELECT alias.SOURCE_ID ItemId, alias.RELATED_ID SOURCE_IDENTITY_ID FROM innovator.[ALIAS] alias WHERE alias.SOURCE_ID IN " + ItemIds;
            }

            if (itemTypeName.Equals("Identity", StringComparison.OrdinalIgnoreCase))
            {
                return "SELECT alias.RELATED_ID ItemId, uvr.SOURCE_IDENTITY_ID\r\n" + Rules +
                       "INNER JOIN innovator.[ALIAS] alias ON alias.SOURCE_ID = unidr_item.DEPARTURE_ID\r\n" +
                       "WHERE uvr.IS_ACTIVE = '1' AND alias.RELATED_ID IN " + ItemIds + "\r\n" +
                       "UNION ALL\r\n" +
                       "SELECT identity_item.ID ItemId, identity_item.ID SOURCE_IDENTITY_ID FROM innovator.[IDENTITY] identity_item WHERE identity_item.ID IN " + ItemIds + "\r\n" +
                       "UNION ALL\r\n" +
                       "SELECT identity_item.ID ItemId, '" + SysIdentities.World + "' SOURCE_IDENTITY_ID FROM innovator.[IDENTITY] identity_item WHERE identity_item.IS_ALIAS = '0' AND identity_item.ID IN " + ItemIds;
            }

            if (itemTypeName.Equals("Alias", StringComparison.OrdinalIgnoreCase))
            {
                return "SELECT alias.ID ItemId, uvr.SOURCE_IDENTITY_ID\r\n" + Rules +
                       "INNER JOIN innovator.[ALIAS] alias ON alias.SOURCE_ID = unidr_item.DEPARTURE_ID\r\n" +
                       "WHERE uvr.IS_ACTIVE = '1' AND alias.ID IN " + ItemIds + "\r\n" +
                       "UNION ALL\r\n" +
                       "SELECT alias.ID ItemId, alias.RELATED_ID SOURCE_IDENTITY_ID FROM innovator.[ALIAS] alias WHERE alias.ID IN " + ItemIds;
            }

            throw new NotSupportedException(CurrentItemHasUserVisibilityPolicyAccessCodeGenerator.Definition + " is not supported by " + itemTypeName);
        }
    }
}
