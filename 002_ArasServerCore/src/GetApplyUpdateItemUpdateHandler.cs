using Aras.Mediator;
using System;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Reads the Data, Body, Type and ExecuteAsPrivileged children of an Update node.
    /// ExecuteAsPrivileged is true for "1" or "true" in any case; absent, it is false.
    /// </summary>
    internal sealed class GetApplyUpdateItemUpdateHandler : IActionHandler<GetApplyUpdateItemUpdate, ApplyUpdateItemUpdate>
    {
        public ApplyUpdateItemUpdate Invoke(GetApplyUpdateItemUpdate action)
        {
            XmlNode data = action.UpdateNode.SelectSingleNode("Data");
            string body = BaseXml.GetNodeElement(action.UpdateNode, "Body");
            string type = BaseXml.GetNodeElement(action.UpdateNode, "Type");
            string executeAsPrivileged = BaseXml.GetNodeElement(action.UpdateNode, "ExecuteAsPrivileged");

            return new ApplyUpdateItemUpdate(
                data,
                body,
                type,
                string.Equals(executeAsPrivileged, "1", StringComparison.Ordinal)
                    || string.Equals(executeAsPrivileged, "true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
