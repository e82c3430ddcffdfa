namespace Aras.Server.Core
{
    /// <summary>
    /// An update of an apply_update request. Number identifies it in the record of applied
    /// updates (with "_" and the iteration appended when it runs per iteration);
    /// FailIfAlreadyApplied is the request's text, compared to "true" ignoring case. Update is null
    /// when the request has no Update element.
    /// </summary>
    internal sealed record ApplyUpdateItem(
        string Name,
        string Number,
        string Generation,
        ApplyUpdateItemUpdate Update,
        string FailIfAlreadyApplied,
        string Iteration);
}
