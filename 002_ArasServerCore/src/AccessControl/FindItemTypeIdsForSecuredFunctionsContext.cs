/*
 * Parameter object for the secured-function item type id query; it carries no state, so Empty
 * serves as a shared instance.
 */
namespace Aras.Server.Core.AccessControl
{
	internal sealed class FindItemTypeIdsForSecuredFunctionsContext
	{
		public FindItemTypeIdsForSecuredFunctionsContext()
		{
		}

		public static FindItemTypeIdsForSecuredFunctionsContext Empty { get; } = new FindItemTypeIdsForSecuredFunctionsContext();
	}
}
