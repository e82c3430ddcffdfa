namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ICorporateTimeZoneProvider
    {
        /// <summary>
        /// Returns defaultValue when no valid corporate time zone is set.
        /// </summary>
        string GetCorporateTimeZone(string defaultValue);
        string GetCorporateTimeZone();
    }
}
