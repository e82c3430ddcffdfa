namespace Aras.Server.Core
{
    /// <summary>
    /// One update of an ApplyUpdate request: its number, name, generation, the optional Update
    /// content and the failIfAlreadyApplied text. Iteration is null except on the copies that
    /// ApplyUpdate makes for each iteration.
    /// </summary>
    internal sealed record ApplyUpdateItem(
        string Name,
        string Number,
        string Generation,
        ApplyUpdateItemUpdate Update,
        string FailIfAlreadyApplied,
        string Iteration)
    {
    }
}
