/*
 * Adapts an ASP.NET HttpSessionStateBase to IInnovatorSession. The indexer, SessionID and Timeout
 * pass straight through to the wrapped session, and the Aras session id is stored under the
 * "arasSESSID" key.
 */
using Aras.Server.Core.Startup;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Web;

namespace Aras.Server.Core
{
  internal class InnovatorSessionState : IInnovatorSession
  {
    private const string ArasSessidStr = "arasSESSID";
    private readonly HttpSessionStateBase _session;
    
    internal InnovatorSessionState(HttpSessionStateBase session)
    {
      _session = session;
    }

    public void Abandon(Action callback)
    {
      // Writes and then removes a throwaway key, so the session is touched before the callback
      // runs; the finally block abandons the session even if the callback throws.
      _session["try_to_write_into_session"] = "this can restart request";
      _session.Remove("try_to_write_into_session");

      try
      {
        callback();
      }
      finally
      {
        _session.Abandon();
      }
    }

    public object this[string key]
    {
      get
      {
        return _session[key];
      }
      set
      {
        _session[key] = value;
      }
    }
    
    internal HttpSessionStateBase HttpSession
    {
      get
      {
        return _session;
      }
    }
    
    public string SessionID
    {
      get
      {
        return _session.SessionID;
      }
    }
    
    public string ArasSessionId
    {
      get
      {
        return Conversions.ToString(this[ArasSessidStr]);
      }
      set
      {
        this[ArasSessidStr] = value;
      }
    }
    
    public int Timeout
    {
      get
      {
        // ASP.NET reports this session timeout in minutes.
        return _session.Timeout;
      }
    }
  }
}
