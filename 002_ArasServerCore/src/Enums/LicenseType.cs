/*
 * Unlimited is 0, so an unset field of this type reads as Unlimited.
 */
namespace Enums
{
    public enum LicenseType
    {
        Unlimited,
        Verified
    }
}
