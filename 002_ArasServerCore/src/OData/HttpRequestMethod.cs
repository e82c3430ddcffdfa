namespace Aras.Server.Core.OData
{
    /// <summary>
    /// HTTP method of an OData request; parsed from the method name ignoring case. None marks a
    /// request that carries no method of its own.
    /// </summary>
    enum HttpRequestMethod { None, Get, Post, Put, Patch, Delete };
}
