/*
 * Sets an item's class_path property to null when its text is empty, or when its only '/' is the
 * first character. So "", "/" and "/Root" become null, while "/A/B" and "A/B" stay as they are.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemTypeLifecycle;

// Class Path by default is not null. So we need to handle this situation explicetly.
internal sealed record SetEmptyClassPathPropertyToNull(XmlElement Item) : IAction;

internal sealed class SetEmptyClassPathPropertyToNullHandler
    : IActionHandler<SetEmptyClassPathPropertyToNull>
{
    public void Invoke(SetEmptyClassPathPropertyToNull action)
    {
        XmlElement itemNode = action.Item;

        XmlNode? classStructureNode = itemNode.SelectSingleNode("class_path");
        // A request without a class_path element has nothing to normalize.
        if (classStructureNode == null)
            return;
        if (
            string.IsNullOrEmpty(classStructureNode.InnerText) ||
               classStructureNode.InnerText
                .LastIndexOf("/", StringComparison.OrdinalIgnoreCase) == 0
           )
        {
            XmlItem.SetItemPropertyNull(itemNode, "class_path", true);
        }
    }
}
