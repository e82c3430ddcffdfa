using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Aras.Server.Core
{
    /// <summary>
    /// The session over ASP.NET Core's HttpContext.Session. The session keeps bytes, so a value is
    /// kept as JSON: a string reads back as a string, a list of strings as a string array, any
    /// other value as its JSON text. Storing null removes the key. The HTTP context is read from the
    /// accessor on each access; without one, reads give null.
    /// </summary>
    internal class InnovatorHttpSession : IInnovatorSession
    {
        /// <summary>
        /// Key under which ArasSessionId is kept; it is distinct from the ASP.NET SessionID.
        /// </summary>
        private const string ArasSessidStr = "arasSESSID";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly SessionOptions _sessionOptions;

        public InnovatorHttpSession(IHttpContextAccessor httpContextAccessor, IOptions<SessionOptions> sessionOptions)
        {
            _httpContextAccessor = httpContextAccessor;
            _sessionOptions = sessionOptions.Value;
        }

        private ISession Session => _httpContextAccessor.HttpContext?.Session;

        public string SessionID => Session?.Id;

        public async Task Abandon(Action callback)
        {
            ISession session = Session;
            session.Clear();
            await session.CommitAsync();
            callback();
        }

        public object this[string key]
        {
            get
            {
                byte[] bytes = null;
                if (Session?.TryGetValue(key, out bytes) != true)
                {
                    return null;
                }

                using JsonDocument document = JsonDocument.Parse(bytes);
                JsonElement element = document.RootElement;
                switch (element.ValueKind)
                {
                    case JsonValueKind.String:
                        return element.GetString();
                    case JsonValueKind.Array:
                        return element.EnumerateArray().Select(item => item.ToString()).ToArray();
                    default:
                        return element.GetRawText();
                }
            }
            set
            {
                if (value == null)
                {
                    Session.Remove(key);
                }
                else
                {
                    Session.Set(key, JsonSerializer.SerializeToUtf8Bytes(value, value.GetType()));
                }
            }
        }

        /// <summary>
        /// The idle timeout of the session middleware.
        /// </summary>
        public TimeSpan Timeout => _sessionOptions.IdleTimeout;

        public string ArasSessionId
        {
            get => this[ArasSessidStr] as string;
            set => this[ArasSessidStr] = value;
        }
    }
}
