/*
 * Item criteria condition: Equal is 1 and NotEqual is 2.
 */
namespace Aras.Server.Core
{
    internal enum ItemCriteriaCondition
    {
        Equal = 1,
        NotEqual = 2
    }
}
