/*
 * Joins the controlled type rows to their policies, keeps those whose policy state equals the
 * bound state value, and returns the RELATED_ID values as strings.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
    /// <summary>
    /// Returns the ids of the item types controlled by the active policies, each once.
    /// </summary>
    internal sealed class SqlFindMacControlledItemTypeIdsQuery : IQuery<EmptyContext, IReadOnlyCollection<string>>
    {
        /// <summary>
        /// DISTINCT means an item type controlled by two active policies is returned once.
        /// </summary>
        private const string FindMacControlledItemTypeIdsQuery = "SELECT DISTINCT ct.[RELATED_ID]\r\nFROM [innovator].[MP_MACPOLICYCONTROLLEDTYPE] ct\r\nINNER JOIN [innovator].[MP_MACPOLICY] p ON ct.[SOURCE_ID] = p.[ID]\r\nWHERE p.[STATE] = @state";

        private readonly IDatabase _database;

        public SqlFindMacControlledItemTypeIdsQuery(IDatabase database)
        {
            _database = database;
        }

        public IReadOnlyCollection<string> Ask(EmptyContext context)
        {
            // The state is bound as a string parameter with the same "Active" text that MacService
            // uses for active policies.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@state", InnovatorDataType.string_, "Active" }
            };
            return _database.InnDatabase.ExecuteSelectCommand(FindMacControlledItemTypeIdsQuery, parameters)
                .Enumerate().Select(row => (string)row["RELATED_ID"]).ToList();
        }
    }
}
