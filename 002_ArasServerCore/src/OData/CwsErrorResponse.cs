namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The error of an error response: its code (the HTTP status) and message.
    /// </summary>
    internal class CwsErrorResponse
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }
}
