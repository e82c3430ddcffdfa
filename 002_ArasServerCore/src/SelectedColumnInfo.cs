/*
 * Describes one column to select: the property and which of its aspects is read (value, keyed
 * name, type name or permission), along with select flags, functions, a sub-select list and a
 * not-for-return flag.
 */
namespace Aras.Server.Core
{
    internal class SelectedColumnInfo
    {
        public SelectedColumnInfo(PropertyInfo prop, Flags flag)
        {
            this.Prop = prop;
            this.Flag = flag;
        }

        internal enum Flags
        {
            Value = 0,
            KeyedName = 1,
            TypeName = 2,
            Permission = 3
        }

        internal PropertyInfo Prop { get; }
        internal Flags Flag { get; }

        internal XPropertySelectFlags XPropertySelectFlags { get; set; }

        internal SelectFunctions Functions { get; set; }

        internal bool IsNotForReturn;
        internal string SubSelectList;
    }
}
