using System.Collections.Generic;
using Aras.IOM.OAuth;
using Aras.OAuth.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;

namespace Aras.Server.Core
{
    /// <summary>
    /// The context of the request being served: its headers, client address, session, application
    /// state and hosting paths. Outside a request the HTTP members are null.
    /// </summary>
    internal interface IInnovatorContext
    {
        HttpRequest Request { get; }

        IDictionary<object, object> Items { get; }

        IInnovatorSession Session { get; }

        IInnovatorApplicationState Application { get; }

        string ClientIPAddress { get; }

        string PhysicalApplicationPath { get; }

        IHostEnvironment HostEnvironment { get; }

        IServerVariablesFeature ServerVariables { get; }

        /// <summary>
        /// The validated bearer token of the request, or null when the request carries none.
        /// </summary>
        TokenValidationInfo TokenValidationInfo { get; }

        /// <summary>
        /// The server's own client registration at the OAuth server, used to get tokens on behalf
        /// of a user; null when none is configured.
        /// </summary>
        OAuthClientConfiguration OAuthClientConfiguration { get; }

        /// <summary>
        /// Gets the value of a request header with its percent-escapes decoded; null when the
        /// header is absent.
        /// </summary>
        string GetDecodedHeader(string name);

        void WriteTrace(string name, string value);
    }
}
