/*
 * Records a history entry for one item named in a SOAP request and answers with an ok message.
 * Invoke reads the request item, resolves its item type and requires a non-empty id. It gets the
 * reason for change and the properties from the ParseHistoryAction processor. Ids are grouped by
 * item type, and for each group BeforeAction runs before AfterAction, which receives the state
 * BeforeAction returned.
 */
#nullable enable
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Server.History.AddingAction;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("AddHistory")]
internal sealed record AddHistory(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class AddHistoryHandler(
    IHistory history,
    IErrorLookup errorLookup,
    ICacheItemType cacheItemType,
    IInnovatorContext contextII,
    ISoapActionNameTransformer soapActionNameTransformer,
    IActionProcessor actionProcessor)
    : IActionHandler<AddHistory>
{
    public void Invoke(AddHistory action)
    {
        var indom = action.InDom;
        var outdom = action.OutDom;

        var reqitem = Soap.GetNotNullRequestItem(indom, errorLookup);

        var itemTypeInfo = cacheItemType.GetItemType(reqitem);

        var itemId = XmlItem.GetNotEmptyId(reqitem, errorLookup);
            
        var (reasonForChange, properties) = actionProcessor.Process(new ParseHistoryAction(reqitem));

        var itemCollection = new Dictionary<ItemTypeInfo, List<string>>();
        AddToCollection(itemCollection, itemTypeInfo, itemId);

        // The collection holds exactly one type with one id here, so the loop runs once.
        foreach (var kvp in itemCollection)
        {
            var itemIds = kvp.Value.ToArray();
            var actionState = history.BeforeAction(reasonForChange, kvp.Key, itemIds, true);
            history.AfterAction(reasonForChange, kvp.Key, itemIds, properties, actionState, false, true);
        }

        Soap.MakeResponseMessage(outdom, "ok", contextII.GetDecodedHeader("SOAPACTION"), soapActionNameTransformer);
    }

    private static void AddToCollection(
        Dictionary<ItemTypeInfo, List<string>> collection,
        ItemTypeInfo itemTypeInfo,
        string itemId)
    {
        if (!collection.TryGetValue(itemTypeInfo, out var itemIds))
        {
            itemIds = new List<string>(100);
            collection.Add(itemTypeInfo, itemIds);
        }

        // Skips an id already listed for the type, so an item appears only once in its group.
        if (itemIds.Contains(itemId))
        {
            return;
        }

        itemIds.Add(itemId);
    }
}
