/*
 * State for building one SELECT statement: database parameter names, the item type, the FROM text,
 * join statements, foreign-key table aliases, command parameters and the select list.
 * ParentQueryDataInfo is settable, so one query's state can link to an enclosing query's state.
 */
using System.Collections.Generic;
using System.Text;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IQueryDataInfo
    {
        string DbParamNmCanGet { get; }
        string DbParamNmCanDiscover { get; }
        string DbParamNmCurIdentityList { get; }
        string DbParamNmCurIdentityListId { get; }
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
        int NotConditionsCount { get; set; }
        IQueryDataInfo ParentQueryDataInfo { get; set; }
        /// <summary>
        /// FkTables and ItemTypeByFkTableAlias are read-only views, so new aliases are added
        /// through this method rather than by editing those dictionaries.
        /// </summary>
        void AppendFkTable(string keyInFkTables, string tableAlias, ItemTypeInfo itemType);
    }
}
