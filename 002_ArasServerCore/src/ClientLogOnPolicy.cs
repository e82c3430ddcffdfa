/*
 * Holds three pattern strings, unchanged after construction. They describe which client domain
 * names and domain users are allowed to log on, and which domain users are denied.
 */
namespace Aras.Server.Core
{
    public class ClientLogOnPolicy
    {
        public ClientLogOnPolicy(string allowedDomainNamesPattern, string allowedDomainUsersPattern, string deniedDomainUsersPattern)
        {
            AllowedDomainNamesPattern = allowedDomainNamesPattern;
            AllowedDomainUsersPattern = allowedDomainUsersPattern;
            DeniedDomainUsersPattern = deniedDomainUsersPattern;
        }

        public string AllowedDomainNamesPattern { get; }

        public string AllowedDomainUsersPattern { get; }

        public string DeniedDomainUsersPattern { get; }
    }
}
