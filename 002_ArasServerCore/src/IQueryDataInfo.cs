/*
 * Declares the state carried while a select query is built: database parameter names, the item
 * type, a mutable FROM builder, join statements, the select list and command parameters. The
 * foreign-key table maps are exposed read-only and are filled through AppendFkTable.
 */
using System.Collections.Generic;
using System.Text;

namespace Aras.Server.Core
{
    internal interface IQueryDataInfo
    {
        string DbParamNmCanGet { get; }
        string DbParamNmCanDiscover { get; }
        string DbParamNmCurIdentityList { get; }
        string DbParamNmIpAddr { get; }
        string DbParamNmCurUserId { get; }
        string DbParamNmShowPermissionsWarning { get; }
        string DbParamNmEnvironmentAttributes { get; }

        ItemTypeInfo ItemType { get; }
        StringBuilder FromTables { get; }
        List<string> JoinStatements { get; }

        IReadOnlyDictionary<string, int> FkTables { get; }
        IReadOnlyDictionary<string, ItemTypeInfo> ItemTypeByFkTableAlias { get; }

        InnovatorDBCommandParameterCollection DbCommandParameters { get; }
        List<string> SelectList { get; }
        /// <summary>
        /// NotConditionsCount is the only settable property.
        /// </summary>
        int NotConditionsCount { get; set; }

        void AppendFkTable(string keyInFkTables, string tableAlias, ItemTypeInfo itemType);
    }
}
