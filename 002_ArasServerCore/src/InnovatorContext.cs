using System;
using System.Collections.Generic;
using Aras.OAuth.Model;
using Aras.OAuth.TokenValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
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
        private readonly ILogger _logger;

        public InnovatorContext(
            IHttpContextAccessor httpContextAccessor,
            IHostEnvironment hostEnvironment,
            IInnovatorApplicationState application,
            IInnovatorSession session,
            ILogger<InnovatorContext> logger)
        {
            _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
            HostEnvironment = hostEnvironment;
            Application = application;
            Session = session;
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

        public IServerVariablesFeature ServerVariables => Request == null ? null : InnovatorApplication.GetServerVariables(Request);

        public TokenValidationInfo TokenValidationInfo => HttpContext == null ? null : TokenValidationInfoHelper.Get(HttpContext);

        public string GetDecodedHeader(string name)
        {
            // Several values of one header come back joined by commas.
            string value = Request?.Headers[name];
            return value == null ? null : Uri.UnescapeDataString(value);
        }

        public void WriteTrace(string name, string value)
        {
            _logger?.LogTrace("{TraceName}: {TraceValue}", name, value);
        }
    }
}
