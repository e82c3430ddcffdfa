/*
 * Mutable holder for the logged-on user's ids, login, password, database name, authentication type
 * and API key scope, all kept as strings.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ILogonUserInfo
    {
        string ArasUserId { get; set; }
        string ArasAuthUserId { get; set; }
        string ArasUser { get; set; }
        string ArasUserPassword { get; set; }
        string ArasDataBaseName { get; set; }
        string ArasAuthenticationType { get; set; }
        string ArasApiKeyScope { get; set; }
    }
}
