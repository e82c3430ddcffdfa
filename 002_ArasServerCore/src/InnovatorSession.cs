using Aras.VisualBasic.CompilerServices;
using System;
using System.Web;

namespace Aras.Server.Core
{
    /// <summary>
    /// Wraps the ASP.NET session and stores the Aras session id under its own key.
    /// </summary>
    internal class InnovatorSession : IInnovatorSession
    {
        /// <summary>
        /// Key under which ArasSessionId is kept; it is distinct from the ASP.NET SessionID.
        /// </summary>
        private const string ArasSessidStr = "arasSESSID";

        private readonly HttpSessionStateBase _session;

        internal InnovatorSession(HttpSessionStateBase session)
        {
            _session = session;
        }

        public void Abandon(Action callback)
        {
            // Fix issue with session are not cleared correctly in some environments. The bug is caused by combination of factors such as session state configuration + some cookie option + OOM token approach + authentication errors processing.
            // It is known that session object can be restored when Session.Abandon used in context with specific configuration. So we try to find the place where session can restore his self.
            // Experiment shows that modification of the session restores session object. Writing operation caused the session restart after request. In previous logic session can be restored with new request
            // if session object request it. If request inside Session.Abandon method is used, it causes issue. So we need to move request out of this method.
            // Changing session data is reason of session restore and we change data inside callback() method. 
            // The session restore mechanism is know but there is no specific explanation why data changing causes it.
            this["try_to_write_into_session"] = "this can restart request";
            // Removed at once: the write is wanted only for its side effect, and no stray key
            // remains.
            _session.Remove("try_to_write_into_session");

            // The finally block abandons the session even when callback throws; the exception
            // still propagates.
            try
            {
                // Runs before Abandon so any data changes happen while the session is still live.
                // A null callback throws here, and the session is still abandoned.
                callback();
            }
            finally
            {
                _session.Abandon();
            }
        }

        public object this[string key]
        {
            get => _session[key];
            set => _session[key] = value;
        }

        internal HttpSessionStateBase HttpSession => _session;

        public string SessionID => _session.SessionID;

        public string ArasSessionId
        {
            get => Conversions.ToString(this[ArasSessidStr]);
            set => this[ArasSessidStr] = value;
        }

        /// <summary>
        /// Session timeout as reported by ASP.NET, in minutes.
        /// </summary>
        public int Timeout => _session.Timeout;
    }
}
