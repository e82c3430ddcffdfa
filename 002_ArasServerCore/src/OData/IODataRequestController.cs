namespace Aras.Server.Core.OData
{
    internal interface IODataRequestController
    {
    }
}
