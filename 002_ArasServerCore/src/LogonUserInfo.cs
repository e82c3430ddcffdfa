/*
 * Mirrors one session's logon values in fields. The constructor reads each value from the session
 * store, and each setter writes both the field and the same session key. Getters read only the
 * field, so a value written to the session store directly after construction is not seen here.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class LogonUserInfo : ILogonUserInfo
{
    /// <summary>
    /// The session store behind each property. The keys written by the setters must match the ones
    /// read in the constructor, for example "arasUSERID".
    /// </summary>
    private readonly IInnovatorSession _sessionII;
    private string _arasUserId;
    private string _arasAuthUserId;
    private string _arasUser;
    private string _arasUserPassword;
    private string _arasDataBaseName;
    private string _arasAuthenticationType;
    private string _arasApiKeyScope;

    public string ArasApiKeyScope
    {
        get => _arasApiKeyScope;
        set
        {
            _arasApiKeyScope = value;
            _sessionII["arasApiKeyScope"] = value;
        }
    }

    public string ArasUserId
    {
        get => _arasUserId;
        set
        {
            _arasUserId = value;
            _sessionII["arasUSERID"] = value;
        }
    }

    public string ArasAuthUserId
    {
        get => _arasAuthUserId;
        set
        {
            _arasAuthUserId = value;
            _sessionII["arasAUTHUSERID"] = value;
        }
    }

    public string ArasUser
    {
        get => _arasUser;
        set
        {
            _arasUser = value;
            _sessionII["arasUSER"] = value;
        }
    }

    public string ArasUserPassword
    {
        get => _arasUserPassword;
        set
        {
            _arasUserPassword = value;
            _sessionII["arasPWD"] = value;
        }
    }

    public string ArasDataBaseName
    {
        get => _arasDataBaseName;
        set
        {
            _arasDataBaseName = value;
            _sessionII["arasDataBaseName"] = value;
        }
    }

    public string ArasAuthenticationType
    {
        get => _arasAuthenticationType;
        set
        {
            _arasAuthenticationType = value;
            _sessionII["arasAuthenticationType"] = value;
        }
    }

    public LogonUserInfo(IInnovatorSession sessionII)
    {
        _sessionII = sessionII;
        // ?.ToString() turns a missing or null entry into null, and a stored non-string value into
        // its ToString text.
        _arasUserId = sessionII["arasUSERID"]?.ToString();
        _arasAuthUserId = sessionII["arasAUTHUSERID"]?.ToString();
        _arasUser = sessionII["arasUSER"]?.ToString();
        _arasUserPassword = sessionII["arasPWD"]?.ToString();
        _arasDataBaseName = sessionII["arasDataBaseName"]?.ToString();
        _arasAuthenticationType = sessionII["arasAuthenticationType"]?.ToString();
        _arasApiKeyScope = sessionII["arasApiKeyScope"]?.ToString();
    }
}
