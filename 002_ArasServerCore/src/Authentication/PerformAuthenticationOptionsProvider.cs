/*
 * Derives authentication options from the current HTTP request's SOAPACTION and LIKEVALIDATEUSER
 * headers and from whether the session already has an id.
 */
using System;
using Microsoft.AspNetCore.Http;
namespace Aras.Server.Core.Authentication
{
	internal class PerformAuthenticationOptionsProvider : IPerformAuthenticationOptionsProvider
	{
		private const string SoapAction = "SOAPACTION";

		private const string ValidateUser = "ValidateUser";

		private const string LikevalidateUser = "LIKEVALIDATEUSER";

		private const string ChangeUserPassword = "ChangeUserPassword";

		private const string One = "1";

		private readonly IHttpContextAccessor _httpContextAccessor;

		private readonly IInnovatorSession _innovatorSession;

		public PerformAuthenticationOptionsProvider(IHttpContextAccessor httpContextAccessor, IInnovatorSession innovatorSession)
		{
			_httpContextAccessor = httpContextAccessor;
			_innovatorSession = innovatorSession;
		}

		public PerformAuthenticationOptions GetPerformAuthenticationOptions()
		{
			_httpContextAccessor.HttpContext.Request.Headers.TryGetValue(SoapAction, out var headerSoapActionValue);
			_httpContextAccessor.HttpContext.Request.Headers.TryGetValue(LikevalidateUser, out var likevalidateUserHeaderValue);

			// Header values are compared case-insensitively, and a missing header matches nothing.
			bool isValidateUserSoapAction = string.Equals(headerSoapActionValue, ValidateUser, StringComparison.OrdinalIgnoreCase);
			// Validate-user holds when SOAPACTION is ValidateUser or when LIKEVALIDATEUSER is "1".
			bool isValidateUserAction = isValidateUserSoapAction ||
										(!string.IsNullOrEmpty(likevalidateUserHeaderValue) &&
										 string.Equals(likevalidateUserHeaderValue, One, StringComparison.OrdinalIgnoreCase));
			
			var isCheckUserPasswordSoapAction = string.Equals(headerSoapActionValue, ChangeUserPassword, StringComparison.OrdinalIgnoreCase);
			// Password expiry is ignored for a ChangeUserPassword action, or for any request other
			// than a ValidateUser SOAPACTION once a session id exists; for example, an ApplyAML
			// call in a live session sets IgnorePasswordExpiring to true.
			bool isChangeUserPasswordAction = isCheckUserPasswordSoapAction || (!isValidateUserSoapAction &&
			                             _innovatorSession.ArasSessionId != null);

			// IsChangeUserPasswordAction takes only the SOAPACTION test, not the wider flag used
			// for IgnorePasswordExpiring.
			var performAuthenticationOptions = new PerformAuthenticationOptions
			{
				IsValidateUserAction = isValidateUserAction,
				IsChangeUserPasswordAction = isCheckUserPasswordSoapAction,
				IgnorePasswordExpiring = isChangeUserPasswordAction
			};

			return performAuthenticationOptions;
		}
	}
}
