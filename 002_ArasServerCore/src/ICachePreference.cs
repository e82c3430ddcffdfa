namespace Aras.Server.Core
{
    /// <summary>
    /// Cached SSVC preferences per identity.
    /// </summary>
    internal interface ICachePreference
    {
        /// <summary>
        /// One cached entry per identity id, built from the database on first request.
        /// </summary>
        SsvcPreferenceInfo GetSsvcPreferenceByIdentity(string identityId);
    }
}
