/*
 * Carries the database connection, copied-items list, item type, new permission id, command
 * parameter and record set to a property copy step, as public mutable fields with no behavior.
 */
namespace Aras.Server.Core
{
    internal class OnPropertyCopyEventData
    {
        internal IInnovatorDatabase DbConnection;
        internal CopiedItemsList CopiedItems;
        internal ItemTypeInfo ItemType;
        internal string NewPermissionId;
        internal InnovatorDBCommandParameter CommandParameter;
        internal Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet RecordSet;
    }
}
