namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Serves OData requests.
    /// </summary>
    internal interface IODataRequestController
    {
    }
}
