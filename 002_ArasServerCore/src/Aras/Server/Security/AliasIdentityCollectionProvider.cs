/*
 * Reads from the ALIAS table the distinct related identity ids for one user, keeping only rows
 * whose optional FROM_DATE/END_DATE window holds the current UTC time. The query is parameterized,
 * and the result is a plain string array that is empty when no row matches.
 */
using System;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Security
{
    /// <summary>
    /// Encapsulates retrieving a list of all alias identities by DAO.
    /// </summary>
    internal class AliasIdentityCollectionProvider
    {
        /// <summary>
        /// One parameter name is used for both date bounds, so both compare against the same
        /// instant.
        /// </summary>
        private const string ParamDateUtcNow = "@dateUtcNow";

        private readonly IInnovatorDatabase _innovatorDb;
        private readonly string _userId;

        /// <summary>
        /// Initializes a new instance of the <see cref="AliasIdentityCollectionProvider"/> class.
        /// </summary>
        /// <param name="innovatorDb">The database object instance.</param>
        /// <param name="userId">Alias owner ID.</param>
        internal AliasIdentityCollectionProvider(IInnovatorDatabase innovatorDb, string userId)
        {
            // Both arguments are required; a null database or user id fails here rather than at
            // query time.
            _innovatorDb = innovatorDb ?? throw new ArgumentNullException(nameof(innovatorDb));
            _userId = userId ?? throw new ArgumentNullException(nameof(userId));
        }

        internal string[] GetAliasIdentitiesCollection()
        {
            // A null date means the window is open on that side, and both bounds are inclusive;
            // e.g. a row with no FROM_DATE and END_DATE equal to now is kept.
            string query = $@"SELECT DISTINCT [RELATED_ID]
FROM   {_innovatorDb.GetTableName("ALIAS")}
WHERE  SOURCE_ID = @id
	AND RELATED_ID IS NOT NULL
	AND ( FROM_DATE IS NULL
		OR FROM_DATE <= {ParamDateUtcNow} ) 
	AND ( END_DATE IS NULL
		OR END_DATE >= {ParamDateUtcNow}  ) ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.string_, _userId },
                { ParamDateUtcNow, InnovatorDataType.date_, DateTime.UtcNow },
            };
            // Stays empty when the first read is already at the end of the result.
            var aliasCollection = Array.Empty<string>();
            var resultDbVal = _innovatorDb.ExecuteSelectCommand(
                query,
                parameters);
            if (!resultDbVal.Eof)
            {
                // The array is sized from RowsNumber and filled by moving the cursor one row per
                // slot.
                aliasCollection = new string[resultDbVal.RowsNumber];
                for (int i = 0; i < resultDbVal.RowsNumber; i++)
                {
                    aliasCollection[i] = resultDbVal.GetValue<string>("RELATED_ID");

                    resultDbVal.MoveNext();
                }
            }

            return aliasCollection;
        }
    }
}
