using Aras.Server.Core.Authentication;

namespace Aras.Server.Core
{
    /// <summary>
    /// Runs authentication with the info and options given.
    /// </summary>
    internal interface IAuthenticateInternal
    {
      void Authenticate(BaseAuthenticateInfo authenticateInfo, PerformAuthenticationOptions options);
    }
}
