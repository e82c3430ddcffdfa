namespace Aras.Server.Core
{
    internal interface ICacheRevisions
    {
        string GetRevisionValue(string revisionId);
    }
}
