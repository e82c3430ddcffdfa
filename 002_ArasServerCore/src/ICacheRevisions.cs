namespace Aras.Server.Core
{
    /// <summary>
    /// Cached revision sequences.
    /// </summary>
    internal interface ICacheRevisions
    {
        string GetRevisionValue(string revisionId);
    }
}
