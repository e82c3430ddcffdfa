namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Contains only Obsolete members (CallContext.Startup).
    /// </summary>
    public interface IStartup
    {
        /// <summary>
        /// Writes a debug message to the log.
        /// </summary>
        [System.Obsolete("Obsolete since 14.0 or earlier. Use CallContext.Logger instead.")]
        void debuglog(string reason, object? msg);
    }
}
