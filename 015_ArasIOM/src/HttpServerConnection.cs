using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel.Channels;
using System.Text;
using System.Text.Json;
using System.Xml;
using Aras.IOM.ServerExtensions.Authentication;

namespace Aras.IOM
{
    /// <summary>
    /// A connection to a server over HTTP: each action is posted to the server's address as a SOAP
    /// request, with the database and the credentials in its headers. A user and password sign in at
    /// the OAuth server that the server's configuration names, and the token it issues is sent as the
    /// bearer. The session lives in the cookies of the connection.
    /// </summary>
    public class HttpServerConnection : ServerConnectionBase
    {
        private readonly string _url;
        private readonly string _database;
        private readonly string _userName;
        private readonly string _userPassword;
        private readonly IAuthenticator _authenticator;
        private readonly string _locale;
        private readonly string _timeZoneName;
        private readonly HttpClient _client;
        private string _validateUserXmlResult = string.Empty;
        private string _userId;
        private string _token;

        public HttpServerConnection(string url, string database, string userName, string userPassword, string locale, string timeZoneName)
            : this(url, database, locale, timeZoneName)
        {
            _userName = userName;
            _userPassword = userPassword;
        }

        public HttpServerConnection(string url, string database, IAuthenticator authenticator, string locale, string timeZoneName)
            : this(url, database, locale, timeZoneName)
        {
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        }

        private HttpServerConnection(string url, string database, string locale, string timeZoneName)
        {
            _url = url ?? throw new ArgumentNullException(nameof(url));
            _database = database;
            _locale = locale;
            _timeZoneName = timeZoneName;
            _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        }

        /// <summary>
        /// How long a request may take, in milliseconds; to be set before the first request.
        /// </summary>
        public int Timeout
        {
            get { return (int)_client.Timeout.TotalMilliseconds; }
            set { _client.Timeout = TimeSpan.FromMilliseconds(value); }
        }

        [Obsolete("Obsolete since 11.0 SP15. Do not use it. It will be removed in Innovator 12.0.")]
        protected override string UserName => _userName;

        [Obsolete("Obsolete since 11.0 SP15. Do not use it. It will be removed in Innovator 12.0.")]
        protected override string UserPassword => _userPassword;

        /// <summary>
        /// Opens the session (ValidateUser). The result, an error included, is returned and kept.
        /// </summary>
        public Item Login()
        {
            var inDom = Item.CreateXmlDocument();
            inDom.LoadXml("<Item/>");
            var outDom = Item.CreateXmlDocument();
            try
            {
                CallAction("ValidateUser", inDom, outDom);
            }
            catch (HttpRequestException e) when (e.StatusCode.HasValue)
            {
                // The sign-in server refused the user; no token is kept, so the next call signs in again.
                return new Innovator(this).newError(e.Message);
            }

            var result = Item.FromResponse(this, outDom);
            if (!result.isError())
            {
                _validateUserXmlResult = outDom.OuterXml;
                _userId = outDom.SelectSingleNode(Item.XPathResult + "/id")?.InnerText;
            }

            return result;
        }

        /// <summary>
        /// Closes the session.
        /// </summary>
        public void Logout()
        {
            var inDom = Item.CreateXmlDocument();
            inDom.LoadXml("<logoff skip_unlock=\"0\"/>");
            CallAction("LogOff", inDom, Item.CreateXmlDocument());
            _validateUserXmlResult = string.Empty;
            _userId = null;
        }

        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            string body = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><"
                + actionName + ">" + (inDom.DocumentElement?.OuterXml ?? string.Empty) + "</" + actionName
                + "></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            var request = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(body, Encoding.UTF8, "text/xml")
            };
            request.Headers.TryAddWithoutValidation("SOAPACTION", actionName);
            request.Headers.TryAddWithoutValidation("DATABASE", _database ?? string.Empty);
            if (!string.IsNullOrEmpty(_locale))
            {
                request.Headers.TryAddWithoutValidation("LOCALE", _locale);
            }

            if (!string.IsNullOrEmpty(_timeZoneName))
            {
                request.Headers.TryAddWithoutValidation("TIMEZONE_NAME", _timeZoneName);
            }

            if (_authenticator != null)
            {
                var credentials = new HttpRequestMessageProperty();
                _authenticator.PreAuthenticate(credentials);
                foreach (string name in credentials.Headers.AllKeys)
                {
                    request.Headers.TryAddWithoutValidation(name, credentials.Headers[name]);
                }
            }
            else
            {
                _token ??= GetToken();
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
            }

            using (HttpResponseMessage response = _client.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                // A fault comes back with an error status and a SOAP body; both are read as the response.
                string text = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                outDom.LoadXml(text);
            }
        }

        /// <summary>
        /// The vault server hands the same credentials on to the server.
        /// </summary>
        protected override void AddVaultCredentials(WebHeaderCollection headers)
        {
            if (_authenticator != null)
            {
                var credentials = new HttpRequestMessageProperty();
                _authenticator.PreAuthenticate(credentials);
                headers.Add(credentials.Headers);
                return;
            }

            _token ??= GetToken();
            headers["Authorization"] = "Bearer " + _token;
        }

        /// <summary>
        /// Signs the user in for the database at the token endpoint of the first configured OAuth
        /// server that answers (the password grant) and returns the access token it issues; a refusal
        /// throws HttpRequestException with the sign-in server's answer.
        /// </summary>
        private string GetToken()
        {
            var oauthServerUrls = ((Aras.Server.Core.IInnovatorServerConfig)Aras.Server.Core.InnovatorServerConfig.GetServerConfig())
                .GetOAuthServerUrls().Select(url => new Uri(url.Value));
            var document = new DiscoveryDocumentResolver(null, _client).ResolveDiscoveryDocumentAsync(oauthServerUrls)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = _userName ?? string.Empty,
                ["password"] = _userPassword ?? string.Empty,
                ["database"] = _database ?? string.Empty,
            });
            using (HttpResponseMessage response = _client.PostAsync(document.TokenEndpoint, form).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                string answer = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("The sign-in server refused the sign-in: " + (int)response.StatusCode + " " + answer, null, response.StatusCode);
                }

                using (JsonDocument json = JsonDocument.Parse(answer))
                {
                    return json.RootElement.GetProperty("access_token").GetString();
                }
            }
        }

        public override string getUserID()
        {
            return _userId;
        }

        public override string GetDatabaseName()
        {
            return _database;
        }

        public override string GetValidateUserXmlResult()
        {
            return _validateUserXmlResult;
        }
    }
}
