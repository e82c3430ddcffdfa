/*
 * Clears INDEXED_ON in an item type's table for the item named by a version event. Main resolves
 * the item type from the type of the request item in inDom and gets that type's table name. It
 * then runs an UPDATE whose id set comes from the event's NewItemId.
 */
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using System.Globalization;
using System.Xml;

namespace Aras.Server.Core.EnterpriseSearch
{
	// Resets indexed_on of the items affected by a version event.
	internal class EnterpriseSearchVersionIndexed : IInternalMethod
	{
		private readonly ICacheItemType _cacheItemType;
		private readonly IDatabase _database;
		private readonly IErrorLookup _errorLookup;
		private readonly Aras.IOM.IServerConnection _serverConnection;

		public EnterpriseSearchVersionIndexed(ICacheItemType cacheItemType, IDatabase database, IErrorLookup errorLookup, Aras.IOM.IServerConnection serverConnection)
		{
			_cacheItemType = cacheItemType;
			_database = database;
			_errorLookup = errorLookup;
			_serverConnection = serverConnection;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var innovator = new Innovator(_serverConnection);
			var connection = _database.InnDatabase;
			// The cast throws if eventData is not AfterVersionEventArgs, so this method only fits
			// after-version events.
			var node = (AfterVersionEventArgs)eventData;

			var itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			var item = innovator.newItem();
			item.node = itemNode;
			// The item type is looked up by name, using the type attribute of the request item.
			var itemType = _cacheItemType.GetItemType(CriteriaType.Name, item.getType());
			var tableName = connection.GetTableName(itemType);

			// reset indexed_on on version
			var updateKnownFileQuery = string.Format(CultureInfo.InvariantCulture, "UPDATE innovator.{0} SET [INDEXED_ON] = NULL WHERE [ID] in\r\n\t\t\t\t" +
				"(SELECT[ID] FROM [innovator].[GenerateTableOfIDs](@id))", tableName);
			// The id is passed as a text parameter, and the table-valued GenerateTableOfIDs
			// function turns it into the ID column that the IN clause matches. The table name is
			// formatted into the SQL text because an identifier cannot be a parameter.
			var IdParameter = new InnovatorDBCommandParameterCollection { { "@id", InnovatorDataType.text_, node.NewItemId } };
			connection.ExecuteSQL(updateKnownFileQuery, IdParameter);
		}
	}
}
