namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The body of an error response: {"error":{...}}.
    /// </summary>
    internal class CwsErrorResponseRoot
    {
        public CwsErrorResponse Error { get; set; }
    }
}
