/*
 * Returns the IDs of item types that are not federated, or whose INSTANCE_DATA names a table that
 * exists in the database, by running one fixed select with no parameters; the context argument is
 * not read.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl
{
	internal sealed class SqlFindItemTypeIdsForSecuredFunctionsQuery : IQuery<FindItemTypeIdsForSecuredFunctionsContext, IReadOnlyCollection<string>>
	{
		private readonly IDatabase _database;

		public SqlFindItemTypeIdsForSecuredFunctionsQuery(IDatabase database)
		{
			_database = database;
		}

		public IReadOnlyCollection<string> Ask(FindItemTypeIdsForSecuredFunctionsContext context)
		{
			// A NULL IMPLEMENTATION_TYPE makes the NOT test unknown, so such a row is kept only
			// when its table exists; COLLATE CATALOG_DEFAULT avoids a collation conflict when the
			// two names are compared.
			const string query = @"SELECT it.[ID]
FROM [innovator].[ITEMTYPE] it
WHERE
	NOT (it.IMPLEMENTATION_TYPE = 'federated')
	OR EXISTS (
		SELECT [TABLE_NAME]
		FROM [INFORMATION_SCHEMA].[TABLES] t
		WHERE t.[TABLE_NAME] COLLATE CATALOG_DEFAULT = it.[INSTANCE_DATA])";

			var actual = new List<string>();
			var dataSet = _database.InnDatabase.ExecuteSelectCommand(query, new InnovatorDBCommandParameterCollection());
			actual.AddRange(dataSet.Enumerate().Select(p => (string)p["ID"]));
			return actual;
		}
	}
}
