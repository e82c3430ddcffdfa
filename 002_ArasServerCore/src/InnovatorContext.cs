/*
 * Adapts ASP.NET Core's per-request HttpContext to IInnovatorContext. The request, response,
 * items, client address, server variables and token info are read through the accessor on every
 * access, and they are null when no request is active. Session, application state, host
 * environment and configuration are injected once through the constructor. The OAuth client
 * settings are bound from configuration again on each read, and trace output goes to the injected
 * logger.
 */
using System;
using System.Collections.Generic;
using Aras.IOM.OAuth;
using Aras.OAuth.Model;
using Aras.OAuth.TokenValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    /// <summary>
    /// The request context over ASP.NET Core's HttpContext. The HTTP context is read from the
    /// accessor on each access, so one instance serves the request it was created in.
    /// </summary>
    internal class InnovatorContext : IInnovatorContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IConfiguration _configuration;

        public InnovatorContext(
            IHttpContextAccessor httpContextAccessor,
            IHostEnvironment hostEnvironment,
            IInnovatorApplicationState application,
            IInnovatorSession session,
            IConfiguration configuration,
            ILogger<InnovatorContext> logger)
        {
            // Only the accessor is checked. Configuration and logger may be null, and the members
            // that use them read them through ?.
            _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
            HostEnvironment = hostEnvironment;
            Application = application;
            Session = session;
            _configuration = configuration;
            _logger = logger;
        }

        public HttpContext HttpContext => _httpContextAccessor.HttpContext;

        public HttpRequest Request => HttpContext?.Request;

        public HttpResponse HttpResponse => HttpContext?.Response;

        public IDictionary<object, object> Items => HttpContext?.Items;

        public IInnovatorSession Session { get; }

        public IInnovatorApplicationState Application { get; }

        public IHostEnvironment HostEnvironment { get; }

        public string ClientIPAddress => HttpContext?.Connection.RemoteIpAddress?.ToString();

        public string PhysicalApplicationPath => HostEnvironment.ContentRootPath;

        /// <summary>
        /// Null outside a request; otherwise InnovatorApplication derives the server variables from
        /// the current request.
        /// </summary>
        public IServerVariablesFeature ServerVariables => Request == null ? null : InnovatorApplication.GetServerVariables(Request);

        /// <summary>
        /// Null outside a request; otherwise the validation info is taken from the current
        /// HttpContext.
        /// </summary>
        public TokenValidationInfo TokenValidationInfo => HttpContext == null ? null : TokenValidationInfoHelper.Get(HttpContext);

        /// <summary>
        /// Read from the OAuthClient section of the host configuration (ClientId, ClientSecret).
        /// </summary>
        public OAuthClientConfiguration OAuthClientConfiguration => _configuration?.GetSection("OAuthClient").Get<OAuthClientConfiguration>();

        public string GetDecodedHeader(string name)
        {
            // Several values of one header come back joined by commas.
            string value = Request?.Headers[name];
            // An absent header converts to a null string, which is returned as is. A present value
            // is percent-decoded, e.g. "a%20b" reads as "a b".
            return value == null ? null : Uri.UnescapeDataString(value);
        }

        public void WriteTrace(string name, string value)
        {
            // This is logged at Trace level, so it appears only where the logging configuration
            // enables trace output for this category.
            _logger?.LogTrace("{TraceName}: {TraceValue}", name, value);
        }
    }
}
