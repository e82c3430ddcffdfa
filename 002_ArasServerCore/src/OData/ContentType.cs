namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Response content type; "application/" plus the member name gives the MIME type.
    /// </summary>
    enum ContentType { JSON };
}
