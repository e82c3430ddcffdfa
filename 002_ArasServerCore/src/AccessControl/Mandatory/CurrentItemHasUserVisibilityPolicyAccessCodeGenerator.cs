/*
 * Produces the SQL predicate for MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess by choosing a
 * hand-written fragment from the name of the current item type. Supported names are User, Identity
 * and Alias, compared without regard to case; any other type raises NotSupportedException. Each
 * fragment refers to the outer row as item. It needs the @cur_user_id and @identity_list
 * parameters bound by the surrounding query.
 */
using System;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class CurrentItemHasUserVisibilityPolicyAccessCodeGenerator : IMethodCodeGenerator
    {
        public static MethodDefinition Definition { get; } =
            new(@"MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess");

        public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
        {
            var itemTypeName = context.ItemTypeInfo.Name;
            if (itemTypeName.Equals("User", StringComparison.OrdinalIgnoreCase))
            {
                // A user row passes when its id is found in @cur_user_id. It also passes when an
                // active visibility rule whose source identity is in @identity_list targets an
                // identity linked to that user through the relationship row with the fixed
                // relationship id. CHARINDEX with a binary collation is a case-sensitive substring
                // test of the id against the parameter text.
                return "EXISTS (SELECT * FROM (SELECT CHARINDEX(item.ID COLLATE Latin1_General_BIN2, @cur_user_id) AS ci) sci WHERE sci.ci > 0) OR\r\n" +
                       "\tEXISTS (SELECT *\r\n" +
                       "\t\tFROM innovator.[UVP_USERVISIBILITYRULE] uvr\r\n" +
                       "\t\tINNER JOIN innovator.[UNIDR_RELATIONSHIP] unidr_item ON\r\n" +
                       "\t\tunidr_item.DESTINATION_ID = uvr.ACCESS_IDENTITY_ID AND\r\n" +
                       "\t\tunidr_item.DR_RELATIONSHIP_ID = 'D54BFC482F8C4FC89E2C44C35479D789' AND\r\n" +
                       "\t\tunidr_item.DEPARTURE_ID = item.ID\r\n" +
                       "\t\tWHERE uvr.IS_ACTIVE = '1' AND\r\n" +
                       "\t\t\tEXISTS (SELECT * FROM (SELECT CHARINDEX(uvr.SOURCE_IDENTITY_ID COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0)\r\n" +
                       "\t)";
            }

            if (itemTypeName.Equals("Identity", StringComparison.OrdinalIgnoreCase))
            {
                // Non-alias identities always pass. Alias identities pass when listed in
                // @identity_list, or when an active rule grants access to a user whose Alias
                // relationship points at this identity.
                return "(item.IS_ALIAS = '0' OR\r\n" +
                       "\tEXISTS (SELECT * FROM (SELECT CHARINDEX(item.ID COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0) OR\r\n" +
                       "\tEXISTS (SELECT *\r\n" +
                       "\t\tFROM innovator.[UVP_USERVISIBILITYRULE] uvr\r\n" +
                       "\t\tINNER JOIN innovator.[UNIDR_RELATIONSHIP] unidr_item ON\r\n" +
                       "\t\tunidr_item.DESTINATION_ID = uvr.ACCESS_IDENTITY_ID AND\r\n" +
                       "\t\tunidr_item.DR_RELATIONSHIP_ID = 'D54BFC482F8C4FC89E2C44C35479D789'\r\n" +
                       "\t\tINNER JOIN innovator.[ALIAS] alias ON\r\n" +
                       "\t\talias.SOURCE_ID = unidr_item.DEPARTURE_ID AND\r\n" +
                       "\t\talias.RELATED_ID = item.ID\r\n" +
                       "\t\tWHERE uvr.IS_ACTIVE = '1' AND\r\n" +
                       "\t\t\tEXISTS (SELECT * FROM (SELECT CHARINDEX(uvr.SOURCE_IDENTITY_ID COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0)\r\n" +
                       "\t))";
            }

            if (itemTypeName.Equals("Alias", StringComparison.OrdinalIgnoreCase))
            {
                // An Alias row is judged by its related identity id against @identity_list, or by
                // active rules that reach the alias's source user.
                return "EXISTS (SELECT * FROM (SELECT CHARINDEX(item.RELATED_ID COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0) OR\r\n" +
                       "\tEXISTS (SELECT *\r\n" +
                       "\t\tFROM innovator.[UVP_USERVISIBILITYRULE] uvr\r\n" +
                       "\t\tINNER JOIN innovator.[UNIDR_RELATIONSHIP] unidr_item ON\r\n" +
                       "\t\tunidr_item.DESTINATION_ID = uvr.ACCESS_IDENTITY_ID AND\r\n" +
                       "\t\tunidr_item.DR_RELATIONSHIP_ID = 'D54BFC482F8C4FC89E2C44C35479D789' AND\r\n" +
                       "\t\tunidr_item.DEPARTURE_ID = item.SOURCE_ID\r\n" +
                       "\t\tWHERE uvr.IS_ACTIVE = '1' AND\r\n" +
                       "\t\t\tEXISTS (SELECT * FROM (SELECT CHARINDEX(uvr.SOURCE_IDENTITY_ID COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0)\r\n" +
                       "\t)";
            }

            // The message joins the definition's string form with the unsupported type name.
            throw new NotSupportedException(Definition + " is not supported by " + itemTypeName);
        }
    }
}
