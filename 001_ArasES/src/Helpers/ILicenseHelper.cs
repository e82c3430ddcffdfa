/*
 * Contract for checking whether a licensed feature is activated for a user.
 */
namespace Aras.ES.Helpers
{
	public interface ILicenseHelper
	{
		bool IsFeatureActivated(string userId, bool sync);
	}
}
