/*
 * Declares read-write logon details: the user and auth user ids, user name, password, database
 * name and authentication type.
 */
namespace Aras.Server.Core
{
    internal interface ILogonUserInfo
    {
        string ArasUserId { get; set; }
        string ArasAuthUserId { get; set; }
        string ArasUser { get; set; }
        string ArasUserPassword { get; set; }
        string ArasDataBaseName { get; set; }
        string ArasAuthenticationType { get; set; }
    }
}
