namespace Aras.Server.Core.Interfaces
{
    /// <summary>
    /// Reports whether the server runs in FIPS mode.
    /// </summary>
    internal interface IFipsInfo
    {
        bool IsFipsMode { get; }
    }
}
