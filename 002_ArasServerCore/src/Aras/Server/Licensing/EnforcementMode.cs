namespace Aras.Server.Licensing
{
    /// <summary>
    /// Specify the action to be taken when a feature license ends.
    /// </summary>
    internal enum EnforcementMode
    {
        /// <summary>
        /// Log the action
        /// </summary>
        Log,

        /// <summary>
        /// Warn the user with a popup giving them 5 business days grace.
        /// The user is expected to warn the administrator
        /// </summary>
        Warning,

        /// <summary>
        /// Give the user an error message and log them out. They then have
        /// 5 business days to login again or the feature is taken away from them
        /// </summary>
        Error,

        /// <summary>
        /// Notify the administrator
        /// </summary>
        NotifyAdministrator
    }
}
