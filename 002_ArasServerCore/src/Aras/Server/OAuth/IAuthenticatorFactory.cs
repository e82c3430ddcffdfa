using Aras.IOM;

namespace Aras.Server.OAuth
{
  /// <summary>
  /// Interface for a server/proxy authenticator factory
  /// </summary>
  internal interface IAuthenticatorFactory
  {
    /// <summary>
    /// Creates a server authenticator with provided auth parameters for impersonating a user
    /// </summary>
    /// <param name="userName">the name of user to impersonate</param>
    /// <param name="database">the database name of user to impersonate</param>
    /// <param name="initialToken">initialToken for authentication</param>
    /// <returns>server authenticator implementation</returns>
    IAuthenticator CreateImpersonateAuthenticator(string userName, string database, string initialToken);
  }
}
