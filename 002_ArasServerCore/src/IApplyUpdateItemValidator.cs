namespace Aras.Server.Core
{
    /// <summary>
    /// Checks an update read from an apply_update request before it runs.
    /// </summary>
    internal interface IApplyUpdateItemValidator
    {
        /// <summary>
        /// Returns a null error for a valid update; otherwise the error message and its details,
        /// which the caller writes as a fault.
        /// </summary>
        (string error, string details) Validate(ApplyUpdateItem applyUpdateItem);
    }
}
