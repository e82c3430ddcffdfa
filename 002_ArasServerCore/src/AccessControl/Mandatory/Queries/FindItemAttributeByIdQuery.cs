/*
 * Loads one item attribute in two steps. First it runs a parameterized select of the attribute row
 * by id. Then it runs the definitions query, keyed by the id read back from that row. The name,
 * the converted type and the definitions are combined into one ItemAttributeInfo.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindItemAttributeByIdQuery : IQuery<string, ItemAttributeInfo>
	{
		/// <summary>
		/// Returns the item attribute row by id; its definitions are loaded by a second query.
		/// </summary>
		private const string Query = @"SELECT [ID]
											,[NAME]
											,[TYPE]
										FROM [innovator].[AC_POLICYACCESSITEMATTRIBUTE]
										WHERE [ID] = @ID";

		private readonly IDatabase _database;
		private readonly SqlFindAttributeDefinitionsByItemAttributeQuery _attributeDefinitionsQuery;

		internal FindItemAttributeByIdQuery(IDatabase database)
		{
			_database = database;
			_attributeDefinitionsQuery = new SqlFindAttributeDefinitionsByItemAttributeQuery(database);
		}

		public ItemAttributeInfo Ask(string itemAttributeId)
		{
			// An empty id is rejected as well as a null one, before any query runs.
			if (string.IsNullOrEmpty(itemAttributeId))
			{
				throw new ArgumentNullException("itemAttributeId");
			}

			var parameters = new InnovatorDBCommandParameterCollection
			{
				new InnovatorDBCommandParameter("@ID", InnovatorDataType.item_, itemAttributeId)
			};

			IInnovatorDataSet queryResult = _database.InnDatabase.ExecuteSelectCommand(Query, parameters);

			var id = queryResult.GetValue<string>("ID");
			// The definitions are looked up by the id read from the row, not by the argument.
			var definitions = _attributeDefinitionsQuery.Ask(new FindAttributeDefinitionsByItemAttributeContext(id));

			// The type comes from the TYPE column and is converted from its text name to the enum.
			return new ItemAttributeInfo(id, queryResult.GetValue<string>("NAME"),
				DataTypesConverter.StringToInnDataTypes(queryResult.GetValue<string>("TYPE")), definitions);
		}
	}
}
