/*
 * Computes first and next revision labels for an item type and validates a given revision; the
 * combined member chooses between these by doValidateOnly.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IRevisions
    {
        string GetNextRevisionOrValidateCurrent(ItemTypeInfo itemType, string currentRevision, bool doValidateOnly);
        string ValidateRevision(ItemTypeInfo itemType, string revision);
        string GetNextRevision(ItemTypeInfo itemType, string currentRevision);
        string GetFirstRevision(ItemTypeInfo itemType);
    }
}
