/*
 * Delete behaviors; DeleteRow is 0, so it is the default.
 */
namespace Aras.Server.Core
{
    internal enum ItemDeleteBehavior
    {
        DeleteRow = 0,
        CheckConstraint = 1,
        NonCheckConstraint = 2
    }
}
