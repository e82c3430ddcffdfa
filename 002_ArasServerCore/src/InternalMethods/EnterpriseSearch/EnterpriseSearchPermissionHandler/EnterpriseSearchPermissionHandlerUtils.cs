/*
 * Shared helpers for id-list queries: a guard that throws on a non-standard id list, and a WHERE
 * fragment that filters on a table of ids built from one SQL parameter.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class EnterpriseSearchPermissionHandlerUtils
    {
        internal static void ValidateIdList(IList<string> idList)
        {
            if (!GuidModuleInternal.IsIdListStandard(idList))
            {
                throw new InnovatorServerException("Id list is not standard!");
            }
        }

        /// <summary>
        /// Callers must bind the id list under IdListParameterName, the name this fragment embeds.
        /// </summary>
        internal static string GetIdListExpression => $" WHERE [ID] IN (SELECT ID FROM GenerateTableOfIDs({IdListParameterName}))";
        internal static string IdListParameterName => "@itemIds";
    }
}
