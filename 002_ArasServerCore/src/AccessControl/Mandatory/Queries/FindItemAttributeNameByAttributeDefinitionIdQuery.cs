/*
 * Gets the name of the item attribute that owns a given attribute definition, through one
 * parameterized SQL join.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindItemAttributeNameByAttributeDefinitionIdQuery : IQuery<string, string>
	{
		private readonly IDatabase _database;
		/// <summary>
		/// A definition's SOURCE_ID points at its owning item attribute, so the join turns a
		/// definition id into the owner's NAME.
		/// </summary>
		private const string FindItemAttributeByAttributeDefinitionQuery = @"SELECT item.[NAME] as [NAME]
FROM [AC_POLICYACCESSATTRDEFINITION] attr INNER JOIN [AC_POLICYACCESSITEMATTRIBUTE] item ON attr.[SOURCE_ID] = item.[ID] 
WHERE attr.[ID] = @attrDefinitionId";

		internal FindItemAttributeNameByAttributeDefinitionIdQuery(IDatabase database)
		{
			_database = database;
		}

		public string Ask(string attributeDefinitionId)
		{
			// Both null and empty ids are rejected with ArgumentNullException before any database
			// call.
			if (string.IsNullOrEmpty(attributeDefinitionId))
			{
				throw new ArgumentNullException("attributeDefinitionId");
			}

			var parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add(new InnovatorDBCommandParameter("@attrDefinitionId", InnovatorDataType.item_,
				attributeDefinitionId));

			return _database.InnDatabase.ExecuteSelectCommand(FindItemAttributeByAttributeDefinitionQuery, parameters).GetValue<string>("NAME");
		}
	}
}
