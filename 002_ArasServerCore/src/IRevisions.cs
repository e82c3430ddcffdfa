/*
 * Declares revision helpers for an item type: first, next and validate calls, plus a combined call
 * whose doValidateOnly flag selects the validate path.
 */
namespace Aras.Server.Core
{
    internal interface IRevisions
    {
        string GetNextRevisionOrValidateCurrent(ItemTypeInfo itemType, string currentRevision, bool doValidateOnly);
        string ValidateRevision(ItemTypeInfo itemType, string revision);
        string GetNextRevision(ItemTypeInfo itemType, string currentRevision);
        string GetFirstRevision(ItemTypeInfo itemType);
    }
}
