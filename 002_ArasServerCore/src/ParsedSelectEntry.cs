/*
 * One parsed select-list entry; the property name is fixed at construction, while the function
 * text and sub-select can be replaced later.
 */
namespace Aras.Server.Core
{
    internal class ParsedSelectEntry
    {
        internal string PropertyName { get; }

        internal string SubSelect { get; set; }

        internal string Functions { get; set; }

        internal ParsedSelectEntry(string propertyName, string functions, string subSelect)
        {
            this.PropertyName = propertyName;
            this.Functions = functions;
            this.SubSelect = subSelect;
        }
    }
}
