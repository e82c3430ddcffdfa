namespace Aras.Server.Core
{
    /// <summary>
    /// Prepares the database when the server starts using it.
    /// </summary>
    internal interface IDatabaseInitializer
    {
        void Initialize(string databaseName);
    }
}
