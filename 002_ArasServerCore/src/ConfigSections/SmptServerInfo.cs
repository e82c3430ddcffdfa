/*
 * Holds one SMTP server address string, set at construction and returned unchanged by its getter,
 * with no validation.
 */
namespace Aras.Server.Core.ConfigSections
{
    internal class SmptServerInfo
    {
        private readonly string _smtpServerAddress;

        internal SmptServerInfo(string smtpServerAddress)
        {
            _smtpServerAddress = smtpServerAddress;
        }

        internal string GetSmtpServerAddress()
        {
            return _smtpServerAddress;
        }
    }
}
