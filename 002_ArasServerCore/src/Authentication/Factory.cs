/*
 * Chooses how a request authenticates. Validated bearer token info wins; next comes a non-empty
 * user token that decodes to credentials; otherwise an empty BaseAuthenticateInfo with no name or
 * password is returned.
 */
using Aras.Common.Cryptography;
using Aras.Mediator;
using Aras.OAuth.Model;

namespace Aras.Server.Core.Authentication
{
	internal class Factory
	{
		internal static BaseAuthenticateInfo CreateInfo(string userToken, TokenValidationInfo tokenValidationInfo, IActionProcessor actionProcessor, ISymmetricAlgorithms symmetricAlgorithms)
		{
			if(tokenValidationInfo != null)
			{
				// Bearer token info is produced by sending an action through the action processor
				// rather than being built here.
				return actionProcessor.Process(new GetBearerTokenAuthenticateInfo(null, tokenValidationInfo)).AuthenticateInfo;
			}

			if (!string.IsNullOrEmpty(userToken))
			{
				// The token decodes to the user's credentials as GetUserTokenAuthenticateInfoHandler
				// reads them: index 2 the name, index 1 the password.
				var credentialValues = Aras.Server.Core.BrokerService.AuthenticationBrokerImplementation.GetUserCredential(userToken, symmetricAlgorithms);
				if (credentialValues != null)
				{
					return new UserTokenAuthenticateInfo(credentialValues[2], credentialValues[1]);
				}
			}

			return new BaseAuthenticateInfo();
		}
	}
}
