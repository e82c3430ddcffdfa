namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Supplies the corporate time zone set for the server.
    /// </summary>
    internal interface ICorporateTimeZoneProvider
    {
        /// <summary>
        /// Returns defaultValue when no valid corporate time zone is set.
        /// </summary>
        string GetCorporateTimeZone(string defaultValue);
        string GetCorporateTimeZone();
    }
}
