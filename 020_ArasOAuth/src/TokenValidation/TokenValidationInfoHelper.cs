using Aras.OAuth.Model;
using Microsoft.AspNetCore.Http;

namespace Aras.OAuth.TokenValidation
{
    internal static class TokenValidationInfoHelper
    {
        /// <summary>
        /// The result that the bearer token validation step left on the request, or null when the
        /// request carried no token that passed validation. Nothing else sets it, so an unvalidated
        /// token is never taken for a signed-in user.
        /// </summary>
        internal static TokenValidationInfo Get(HttpContext httpContext)
        {
            return httpContext?.Features.Get<TokenValidationInfo>();
        }
    }
}
