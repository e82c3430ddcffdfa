/*
 * Merge options: None, or merging inactive or required flags with AND.
 */
namespace Aras.Server.Core
{
    internal enum MergeMode
    {
        None,
        MergeIsInactiveUsingAnd,
        MergeIsRequiredUsingAnd
    }
}
