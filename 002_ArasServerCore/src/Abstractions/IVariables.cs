namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// The logged on user and the license of the server (CallContext.Variables).
    /// </summary>
    public interface IVariables
    {
        [System.Obsolete("Obsolete since 11.0 SP3. Do not use in core. Use CallContext.DB.InnDatabase instead.", true)]
        InnovatorDatabase InnDatabase { get; }

        string GetUserID();

        string GetAuthUserID();

        string GetLoginName();

        /// <summary>
        /// Returns the IP address of the user.
        /// </summary>
        string GetUserIPAddr();

        Enums.LicenseType GetLicenseType();

        /// <summary>
        /// Returns the framework license key.
        /// </summary>
        string GetFrameworkLicenseKey();
    }
}
