/*
 * Removes the RelationshipType that points at a given ItemType. A parameterized query finds its id
 * by relationship_id, and when a row exists a delete request is sent for it with
 * preserveItemType='1'. When no row matches, nothing is done.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate;

internal sealed record DeleteRelationshipSpecificSystemProperties(string Id) : IAction;

internal sealed class DeleteRelationshipSpecificSystemPropertiesHandler : IActionHandler<DeleteRelationshipSpecificSystemProperties>
{
    private readonly IInnovatorDatabase _conn;
    private readonly IDelete _deleteItem;

    public DeleteRelationshipSpecificSystemPropertiesHandler(IDatabase db, IDelete deleteItem)
    {
        _conn = db.InnDatabase;
        _deleteItem = deleteItem;
    }
    
    public void Invoke(DeleteRelationshipSpecificSystemProperties action)
    {
        string id = action.Id;
        string tableName = _conn.GetTableName("RELATIONSHIPTYPE");
            
        string sql = $" SELECT id " +
                     $" FROM {tableName}" +
                     $" WHERE relationship_id = @id ";

        InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
        parameters.Add("@id", InnovatorDataType.item_, id);

        IInnovatorDataSet ds = _conn.ExecuteSelectCommand(sql, parameters);
        // Only the first matching row is read, so at most one RelationshipType is deleted per
        // call.
        if (!ds.Eof)
        {
            string relationshipTypeId = ds.GetValue<string>("id");

            XmlDocument modDoc = BaseXml.CreateNewXMLDocument();
            modDoc.LoadXml($"<Item type='RelationshipType' action='delete' id='{relationshipTypeId}' preserveItemType='1' />");

            _deleteItem.DeleteItem(modDoc);
        }
    }
}
