namespace Aras.Server.Core
{
    internal interface ICacheSequence
    {
        SequenceInfo GetSequenceInfo(string id);
    }
}
