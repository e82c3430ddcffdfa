/*
 * Declares an authentication call taking authenticate info and options, returning nothing.
 */
using Aras.Server.Core.Authentication;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IAuthenticateInternal
    {
      void Authenticate(BaseAuthenticateInfo authenticateInfo, PerformAuthenticationOptions options);
    }
}
