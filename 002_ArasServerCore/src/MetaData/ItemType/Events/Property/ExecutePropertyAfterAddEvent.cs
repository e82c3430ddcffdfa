/*
 * Validates a newly added Property: only item-typed properties are checked, and the table name
 * passed in is handed back untouched.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property;

internal sealed record ExecutePropertyAfterAddEvent(XmlElement Item, string ItemTypeTableName) : IAction<string>;

internal sealed class ExecutePropertyAfterAddEventHandler : IActionHandler<ExecutePropertyAfterAddEvent, string>
{
    private readonly IPropertyValidator _propertyValidator;

    public ExecutePropertyAfterAddEventHandler(IPropertyValidator propertyValidator)
    {
        _propertyValidator = propertyValidator;
    }

    public string Invoke(ExecutePropertyAfterAddEvent action)
    {
        var item = action.Item;
        var itemTypeTableName = action.ItemTypeTableName;

        // The match ignores case, so a data type of 'Item' or 'ITEM' is checked too; every other
        // data type skips validation.
        if (string.Equals(
            a: XmlHelper.GetDataTypeName(item),
            b: "item",
            comparisonType: StringComparison.OrdinalIgnoreCase))
        {
            _propertyValidator.CheckThatItemPropertyIsNotOfTypeInBasketTask(
                BaseXml.GetNodeElement(item, "data_source"),
                BaseXml.GetNodeElement(item, "source_id"));
        }

        // Returned as received so the caller's after-add flow continues with the same table.
        return itemTypeTableName;
    }
}
