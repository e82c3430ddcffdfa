/*
 * Factory contract that creates an IRevertedSecuredFunctionSqlBuilder for one ItemTypeInfo.
 */
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.RevertedSecuredFunctionSqlBuilder
{
    internal interface IRevertedSecuredFunctionSqlBuilderFactory
    {
        IRevertedSecuredFunctionSqlBuilder Create(ItemTypeInfo itemType);
    }
}
