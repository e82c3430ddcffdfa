/*
 * Two permission enums: classification actions, and actions on classification property values.
 */
namespace Aras.Server.Core
{
    internal enum XClassificationPermissionType
    {
        Can_Classify,
        Can_Unclassify,
        Can_Get_IsClassified
    }

    internal enum XClassificationPropValuePermissionType
    {
        Can_Change_Access,
        Can_Get,
        Can_Update
    }
}
