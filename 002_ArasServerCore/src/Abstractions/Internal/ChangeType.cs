namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// The kind of change an action makes to the items it tracks.
    /// </summary>
    internal enum ChangeType
    {
        New,
        Modify,
        Delete
    }
}
