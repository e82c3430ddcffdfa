/*
 * Sends a start request for a conversion task to the agent service over HTTP. StartConversion
 * checks the framework license and reads the service base address from the configuration provider.
 * It then gets a request sender that impersonates the logged-on user for the current database. The
 * task id and rule name are form-encoded and handed to that sender through two callbacks: one
 * builds the POST request and the other writes the body. Any failure is rethrown as a WebException
 * naming the target URL.
 */
using System;
using System.Net;
using System.Text;
using System.Web;
using Aras.IOM.ServerExtensions.Authentication;
using Aras.Net;
using Aras.OAuth.Model;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.OAuth;
using static System.FormattableString;

namespace AgentService
{
	internal class AgentClient : IAgentClient
	{
		private readonly IAgentClientConfigurationProvider _agentClientConfigurationProvider;
		private readonly IFrameworkLicense _frameworkLicence;
		private readonly IInnovatorContext _innovatorContext;
		private readonly IRequestSenderFactory _requestSenderFactory;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly IDatabase _database;

		public AgentClient(
			IAgentClientConfigurationProvider agentClientConfigurationProvider, IFrameworkLicense frameworkLicence,
			IInnovatorContext innovatorContext, IRequestSenderFactory requestSenderFactory, ILogonUserInfo logonUserInfo,
			IDatabase database)
		{
			this._agentClientConfigurationProvider = agentClientConfigurationProvider;
			this._frameworkLicence = frameworkLicence;
			this._innovatorContext = innovatorContext;
			this._requestSenderFactory = requestSenderFactory;
			_logonUserInfo = logonUserInfo;
			_database = database;
		}

		public void StartConversion(string taskId, string ruleName)
		{
			// License validation runs before any address or request is built, so an invalid
			// license stops the call without network traffic.
			this._frameworkLicence.Validate();
			var uri = this._agentClientConfigurationProvider.GetAgentClientConfiguration()
				.AgentServiceUrl;
			// Relative resolution follows URI rules: a base path ending in agent/ gives
			// .../agent/Conversion/Start, but a base ending in agent without the slash replaces
			// that segment and gives /Conversion/Start.
			var requestUrl = new Uri(uri, new Uri("Conversion/Start", UriKind.Relative));
			var tokenValidationInfo = this._innovatorContext.TokenValidationInfo;
			string authToken = null;
			// The validated token is forwarded only when it belongs to the same user as the logon,
			// compared case-sensitively; otherwise the sender gets a null token.
			if (string.Equals(tokenValidationInfo?.User, _logonUserInfo.ArasUser, StringComparison.Ordinal))
			{
				authToken = tokenValidationInfo.Token;
			}
			var requestSender = this._requestSenderFactory.CreateImpersonateRequestSender(_logonUserInfo.ArasUser, _database.Id, authToken);
			WebResponse response = null;
			try
			{
				// An empty parsed collection is used because its ToString URL-encodes the pairs,
				// so taskId 7 and ruleName A B become taskId=7&ruleName=A+B.
				var httpValueCollection = HttpUtility.ParseQueryString(string.Empty);
				httpValueCollection.Add("taskId", taskId);
				httpValueCollection.Add("ruleName", ruleName);
				UTF8Encoding encoder = new UTF8Encoding();
				var requestBytes = encoder.GetBytes(httpValueCollection.ToString());

				// The same byte array feeds both callbacks, so the ContentLength set on the
				// request always equals the number of bytes written to the stream.
				response = requestSender.GetResponse(() => CreateRequestToAgentService(requestUrl, requestBytes.Length),
					requestStreamParam => PopulateRequestStream(requestStreamParam, requestBytes));
			}
			catch (Exception ex)
			{
				throw new WebException(Invariant($"Request to AgentService failed. Request uri: '{requestUrl}', Exception message: '{ex.Message}'."), ex);
			}
			finally
			{
				// The response is closed without being read, even when the request fails.
				response?.Close();
			}
		}

		private static HttpWebRequest CreateRequestToAgentService(Uri requestUrl, int contentLength)
		{
			var cookieContainerProvider =
				CookieContainerProviderFactory.GetPerInstanceCookieContainerProvider();
			var httpWebRequest =
				(HttpWebRequest)ApplicationRequestProvider.Instance.GetWebRequest(
					requestUrl, cookieContainerProvider);
			// The body is sent as a form post, and keep-alive is off so the connection is not
			// reused afterwards.
			httpWebRequest.Method = "POST";
			httpWebRequest.ContentType = "application/x-www-form-urlencoded";
			httpWebRequest.ContentLength = contentLength;
			httpWebRequest.KeepAlive = false;
			return httpWebRequest;
		}

		private static void PopulateRequestStream(
			System.IO.Stream requestStream, byte[] bytesReq)
		{
			try
			{
				requestStream.Write(bytesReq, 0, bytesReq.Length);
			}
			catch (Exception ex)
			{
				// Write errors are rethrown as WebException with the original as the inner
				// exception.
				throw new WebException(ex.Message, ex);
			}
		}
	}
}
