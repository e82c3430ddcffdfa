/*
 * Exposes one method that returns a query depth limit as a string.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
	internal interface IAttrDefinitionQueryDepthLimitProvider
	{
		string GetQueryDepthLimit();
    }
}
