using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// The update method of an apply_update request: its source (Body) in the language Type, the
    /// Data node passed to it, and whether it runs as a privileged user.
    /// </summary>
    internal sealed record ApplyUpdateItemUpdate(XmlNode Data, string Body, string Type, bool ExecuteAsPrivileged);
}
