namespace Aras.Server.Core
{
    /// <summary>
    /// How GetDatabase prepares the database it returns: bit 1 of the GetDatabase flag selects
    /// OpenConnection, bit 2 ActivateDatabase, both ActivateAndOpen, neither None.
    /// </summary>
    internal enum DatabaseGetType
    {
        None = 0,
        OpenConnection = 1,
        ActivateDatabase = 2,
        ActivateAndOpen = 3
    }
}
