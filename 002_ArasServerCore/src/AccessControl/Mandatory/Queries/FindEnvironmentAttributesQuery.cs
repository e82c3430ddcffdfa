/*
 * Reads all environment attribute rows in one select with no parameters, and maps each row to an
 * EnvironmentAttributeInfo.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	/// <summary>
	/// Returns every policy access environment attribute (mp_PolicyAccessEnvAttribute), in row id
	/// order; an unknown data type name gives the default InnovatorDataType.
	/// </summary>
	internal sealed class FindEnvironmentAttributesQuery : IQuery<EmptyContext, IReadOnlyCollection<EnvironmentAttributeInfo>>
	{
		private const string FindEnvironmentAttributesSql = "SELECT [ID], [NAME], [DESCRIPTION], [DATA_TYPE], [GET_VALUE_METHOD]\r\nFROM [innovator].[MP_POLICYACCESSENVATTRIBUTE]\r\nORDER BY [ID]";

		private readonly IDatabase _database;

		public FindEnvironmentAttributesQuery(IDatabase database)
		{
			_database = database;
		}

		public IReadOnlyCollection<EnvironmentAttributeInfo> Ask(EmptyContext context)
		{
			// Each column is read with string.Empty as its default, and the data type text goes
			// through StringToInnDataTypes. ToList reads the whole result before returning, so the
			// caller gets a fixed collection.
			return _database.InnDatabase.ExecuteSelectCommand(FindEnvironmentAttributesSql, null)
				.Enumerate()
				.Select(row => new EnvironmentAttributeInfo(
					(string)row["ID", string.Empty],
					(string)row["NAME", string.Empty],
					(string)row["DESCRIPTION", string.Empty],
					DataTypesConverter.StringToInnDataTypes((string)row["DATA_TYPE", string.Empty]),
					(string)row["GET_VALUE_METHOD", string.Empty]))
				.ToList();
		}
	}
}
