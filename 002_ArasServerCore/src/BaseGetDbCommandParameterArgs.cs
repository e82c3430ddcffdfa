/*
 * Shared inputs for producing one property's database command parameter: its description, item
 * type, item XML, item id and value.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal abstract class BaseGetDbCommandParameterArgs
    {
        internal PropertyInfo PropDescr { get; set; }
        internal ItemTypeInfo ItemType { get; set; }
        internal XmlElement Item { get; set; }
        internal string ItemId { get; set; }
        internal string PropValue { get; set; }
        internal bool IgnorePropertyNode { get; set; }
    }
}
