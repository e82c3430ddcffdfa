using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Ends the user's session: releases the user's locks on item types that unlock on logout,
    /// fires the Logout system event, then abandons the HTTP session and removes the Aras session
    /// from the application (its licences, its active-user row and cache entry).
    /// </summary>
    internal class LogoffModule : ILogoffModule
    {
        private readonly ILockUnlock _lockUnlock;
        private readonly ISystemEventProvider _systemEventProvider;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IArasSessionManager _arasSessionManager;
        private readonly IInnovatorSession _innovatorSession;

        public LogoffModule(ILockUnlock lockUnlock, ISystemEventProvider systemEventProvider, ILogonUserInfo logonUserInfo, IArasSessionManager arasSessionManager, IInnovatorSession innovatorSession)
        {
            _lockUnlock = lockUnlock;
            _systemEventProvider = systemEventProvider;
            _logonUserInfo = logonUserInfo;
            _arasSessionManager = arasSessionManager;
            _innovatorSession = innovatorSession;
        }

        /// <summary>
        /// The request is &lt;logoff skip_unlock="0|1"/&gt;; "1" keeps the user's locks. The
        /// response is an empty Result.
        /// </summary>
        public void Logoff(XmlDocument inDom, XmlDocument outDom)
        {
            bool skipUnlock = string.Equals("1", inDom?.SelectSingleNode("//logoff/@skip_unlock")?.Value, System.StringComparison.Ordinal);
            Logoff(!skipUnlock, true);
            Soap.MakeBordersImplementation(outDom);
        }

        public void Logoff(bool performUnlock, bool performSystemEvents)
        {
            if (performUnlock)
            {
                _lockUnlock.UnlockAllLockedItems();
            }

            if (performSystemEvents)
            {
                _systemEventProvider[EventSpecificData.Logout].Fire(null, new LogoutEventArgs(_logonUserInfo.ArasUser));
            }

            string arasSessionId = _innovatorSession.ArasSessionId;
            _innovatorSession.Abandon(() =>
            {
                if (!string.IsNullOrEmpty(arasSessionId))
                {
                    _arasSessionManager.RemoveSessionFromApp(arasSessionId);
                }
            }).GetAwaiter().GetResult();
        }
    }
}
