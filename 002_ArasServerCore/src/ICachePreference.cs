namespace Aras.Server.Core
{
    internal interface ICachePreference
    {
        /// <summary>
        /// One cached entry per identity id, built from the database on first request.
        /// </summary>
        SsvcPreferenceInfo GetSsvcPreferenceByIdentity(string identityId);
    }
}
