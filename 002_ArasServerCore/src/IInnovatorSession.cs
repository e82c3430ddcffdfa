using System;
using System.Threading.Tasks;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server-side session; values are stored under string keys, and the Aras session id can be set
    /// apart from SessionID.
    /// </summary>
    internal interface IInnovatorSession
    {
        string SessionID { get; }

        /// <summary>
        /// The callback runs once the session has been abandoned.
        /// </summary>
        Task Abandon(Action callback);

        /// <summary>
        /// Gets or sets Aras session value under key. If key doesn't exist, it will be created.
        /// </summary>
        /// <param name="key">Aras session key</param>
        object this[string key] { get; set; }
        TimeSpan Timeout { get; }

        string ArasSessionId { get; set; }
    }
}
