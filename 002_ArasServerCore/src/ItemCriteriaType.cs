/*
 * Criteria kinds numbered 1, 2 and 4, without [Flags].
 */
namespace Aras.Server.Core
{
    internal enum ItemCriteriaType
    {
        Id = 1,
        Where = 2,
        Idlist = 4
    }
}
