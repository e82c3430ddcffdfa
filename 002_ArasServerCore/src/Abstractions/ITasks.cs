namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Task services of the call context; it has no members of its own.
    /// </summary>
    public interface ITasks
    {
    }
}
