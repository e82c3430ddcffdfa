/*
 * Keys of user-facing messages, kept as string constants so that each message is referred to by
 * one shared name instead of a repeated literal.
 */
namespace Aras.ES.Helpers
{
	internal static class UserMessages
	{
		public const string COMPONENTS_NOT_INSTALLED = "ES_ComponentsNotInstalled";
		public const string LICENSE_VERIFICATION_FAILED = "ES_LicenseVerificationFailed";
		public const string CLUSTER_URL_NOT_SPECIFIED = "ES_ClusterUrlNotSpecified";
		public const string PROPERTIES_CAN_NOT_BE_FOUND = "ES_PropertiesCanNotBeFound";
		public const string IMPOSSIBLE_REMOVE_PROPERTIES = "ES_ImpossibleRemoveProperties";
		public const string NO_SUCH_TEMPLATE_PROPERTY = "ES_NoSuchTemplateProperty";
		public const string RESULT_ITEM_CURRENT = "ES_ResultItemCurrent";
		public const string RESULT_ITEM_NOT_CURRENT = "ES_ResultItemNotCurrent";
	}
}
