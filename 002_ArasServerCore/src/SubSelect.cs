namespace Aras.Server.Core
{
    /// <summary>
    /// One entry of a select attribute: the property name, the select applied to the item it
    /// points to, the functions asked for it and, for x-properties, the parts to read.
    /// </summary>
    internal class SubSelect
    {
        public SubSelect(string name) : this(name, string.Empty)
        {
        }

        public SubSelect(string name, string subselect)
        {
            Name = name;
            Subselect = subselect;
            Functions = SelectFunctions.AnyValue;
            XPropertySelectFlags = XPropertySelectFlags.Value;
        }

        public string Name { get; }

        public string Subselect { get; }

        public SelectFunctions Functions { get; set; }

        public XPropertySelectFlags XPropertySelectFlags { get; set; }
    }
}
