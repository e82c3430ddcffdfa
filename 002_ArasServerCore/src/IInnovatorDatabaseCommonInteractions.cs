namespace Aras.Server.Core
{
    /// <summary>
    /// Connection and transaction handling shared by the database classes.
    /// </summary>
    internal interface IInnovatorDatabaseCommonInteractions
    {
    }
}
