namespace Aras.Server.Core
{
    /// <summary>
    /// What a column definition is built for: defaults are written only when the column is added,
    /// an alter never changes them.
    /// </summary>
    internal enum ActionOnDbTableColumn
    {
        Add,
        Alter
    }
}
