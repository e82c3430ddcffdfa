namespace Aras.Server.Core
{
    /// <summary>
    /// Cached sequence definitions.
    /// </summary>
    internal interface ICacheSequence
    {
        SequenceInfo GetSequenceInfo(string id);
    }
}
