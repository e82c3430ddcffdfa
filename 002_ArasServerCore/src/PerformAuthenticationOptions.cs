/*
 * Groups four boolean flags, each false until a caller sets it.
 */
namespace Aras.Server.Core
{
    internal class PerformAuthenticationOptions
    {
        internal bool IgnorePasswordExpiring { get; set; }

        internal bool IsValidateUserAction { get; set; }

        internal bool IsChangeUserPasswordAction { get; set; }

        internal bool SkipConsumeLicense { get; set; }
    }
}
