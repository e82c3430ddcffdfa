/*
 * One selected property, with flags saying which parts of it to fetch.
 */
namespace Aras.Server.Core.OData
{
    interface ISelectPropertyInfo
    {
        string Name { get; }

        bool NeedGetValue { get; }

        bool NeedGetDefinedAs { get; }

        bool NeedGetPermissionId { get; }

        bool IsXProperty { get; }

        string GetStringRepresentation();
    }
}
