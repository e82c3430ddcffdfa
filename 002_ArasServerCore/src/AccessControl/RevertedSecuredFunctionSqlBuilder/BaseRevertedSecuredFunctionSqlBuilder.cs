/*
 * Supplies SQL fragments shared by reverted secured function builders. One is a WHERE ... IN
 * filter over a caller-built id list. The other is a correlated subquery that, for the outer row
 * aliased ITEM, yields one IdentityId per identity granted get or discover by that row's
 * permission.
 */
namespace Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;

internal abstract class BaseRevertedSecuredFunctionSqlBuilder
{
    /// <summary>
    /// The where clause that keeps the rows whose idColumnName is in idList, a list of SQL
    /// literals as the caller made it (e.g. 'a','b').
    /// </summary>
    internal static string GetIdListExpression(string idList, string idColumnName)
    {
        return $" WHERE {idColumnName} IN ({idList})";
    }

    protected static string GetOuterApply()
    {
        // The first branch maps the Creator, Owner and Manager system identities to the row's
        // concrete identity, with the creator's user resolved through ALIAS, and keeps other
        // non-Team identities as they are. The second branch adds team members whose team role, or
        // the Team identity, holds access. The outer query must expose ITEM with PERMISSION_ID,
        // CREATED_BY_ID, OWNED_BY_ID, MANAGED_BY_ID and TEAM_ID.
        return $@"
	SELECT
		CASE
			WHEN accessIdentity.[ID] = '{SysIdentities.Creator}' THEN (SELECT alias.[RELATED_ID] FROM innovator.[ALIAS] alias WHERE alias.[SOURCE_ID] = ITEM.[CREATED_BY_ID])
			WHEN accessIdentity.[ID] = '{SysIdentities.Owner}' THEN ITEM.[OWNED_BY_ID]
			WHEN accessIdentity.[ID] = '{SysIdentities.Manager}' THEN ITEM.[MANAGED_BY_ID]
			ELSE accessIdentity.[ID]
		END IdentityId
	FROM innovator.[ACCESS] acs
	INNER JOIN innovator.[IDENTITY] accessIdentity ON accessIdentity.[ID] = acs.[RELATED_ID]
	WHERE  acs.[SOURCE_ID] = ITEM.[PERMISSION_ID]
		AND(acs.[CAN_GET] = '1' OR acs.[CAN_DISCOVER] = '1')
		AND(accessIdentity.[CLASSIFICATION] IS NULL OR accessIdentity.[CLASSIFICATION] <> 'Team')
	UNION ALL
	SELECT
		ti.[RELATED_ID] IdentityId
	FROM innovator.[TEAM_IDENTITY] ti
	INNER JOIN innovator.[ACCESS] acs ON acs.[SOURCE_ID] = ITEM.[PERMISSION_ID]
		AND(acs.[RELATED_ID] = ti.[TEAM_ROLE]
		OR acs.[RELATED_ID] = '{SysIdentities.Team}')
	WHERE ti.[SOURCE_ID] = ITEM.[TEAM_ID]
		AND(acs.[CAN_GET] = '1' OR acs.[CAN_DISCOVER] = '1')";
    }
}
