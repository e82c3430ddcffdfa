/*
 * Computes sort_order values for related rows, stepping 128 past the largest existing value under
 * a given source id, and reports overflow as a server fault carrying a SOAP fault document.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    internal class SortOrder : ISortOrder
    {
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;

        public SortOrder(
            IDatabase database,
            IErrorLookup errorLookup)
        {

            _database = database;
            _errorLookup = errorLookup;
        }

        /// <summary>
        ///   Gets the next sort_order value after the max for given table.
        /// </summary>
        /// <param name = "tableName">Table name</param>
        /// <param name = "sourceId">Source_id.</param>
        /// <returns>
        /// Next sort_order value after the max.
        /// </returns>
        /// <exception cref = "InnovatorServerException">
        /// </exception>
        public int GetMaxSortOrder(string tableName, string sourceId)
        {
            // sourceId is passed as a bound parameter, while the table name is quoted with
            // QuoteName before it is placed into the SQL text.
            var @params = new InnovatorDBCommandParameterCollection();
            InnovatorDatabase dbCmd = _database.InnDatabase;

            @params.Add("@id", InnovatorDataType.item_, sourceId);

            string sql = " SELECT MAX([SORT_ORDER]) AS [MAX_SORT_ORDER] " +
                       $" FROM {_database.InnDatabase.QuoteName(tableName)} WHERE [SOURCE_ID]=@id";

            IInnovatorDataSet ds = dbCmd.ExecuteSelectCommand(sql, @params);

            // Reads the aggregate from the first row of the result set.
            var currentValue = Conversions.ToInteger(ds["max_sort_order", 0]);

            return GetNextSortOrder(currentValue);
        }

        /// <summary>
        /// Adds 128 with overflow checking, so 256 gives 384; a value within 127 of int.MaxValue
        /// overflows. The fault then carries the looked-up message and the legacy text "sort_order
        /// limit exceeded", and is thrown inside an InnovatorServerException.
        /// </summary>
        public int GetNextSortOrder(int currentValue)
        {
            try
            {
                checked
                {
                    return currentValue + 128;
                }
            }
            catch (OverflowException)
            {
                var outDom = BaseXml.CreateNewXMLDocument();

                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("AddRelationshipEx_InternalErrorSortOrderLimitOver"), "sort_order limit exceeded");

                throw new InnovatorServerException(outDom);
            }
        }
    }
}
