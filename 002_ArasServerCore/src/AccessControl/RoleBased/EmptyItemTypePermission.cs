/*
 * Acts as an item type permission with no token, domain or mandatory access control support and no
 * dependencies. Its secured function returns one row of NULLs, with one column per property in the
 * item XML plus id_$_permission. The methods that set or read the unsupported features throw
 * InnovatorServerException.
 */
using System.Xml;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Domain;

namespace Aras.Server.Core.AccessControl.RoleBased;

internal sealed class EmptyItemTypePermission : IItemTypePermission
{
    private readonly XmlElement _itemElement;

    public IReadOnlyCollection<string> DependsOn { get; } =
        Enumerable.Empty<string>().ToList();

    public bool IsTokenProtected => false;

    public bool IsDomainAccessControlSupported => false;

    public bool IsMandatoryAccessControlSupported => false;

    public string Name { get; }

    public string InstanceData { get; }

    public EmptyItemTypePermission(string instanceData, XmlElement itemElement)
    {
        _itemElement = itemElement;
        // Name and InstanceData share the constructor argument, so the secured function is named
        // after the instance data.
        Name = instanceData;
        InstanceData = instanceData;
    }

    public void SetDomainAccessControl(IEnumerable<DerivedRelationshipInfo> derivedRelationshipInfos)
    {
        throw new InnovatorServerException();
    }

    public void SetMandatoryAccessControlPolicies(IEnumerable<MacPolicy> policies)
    {
        throw new InnovatorServerException();
    }

    public SecuredFunction GetSecuredFunction(bool isAllExists)
    {
        var propertyNodes = _itemElement.SelectNodes("Relationships/Item[@type='Property']");
        var propertyElements = propertyNodes?.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>();

        var securedProperties = propertyElements
            .Select(p => BaseXml.GetNodeElement(p, "name"))
            .Concat(new List<string> { "id_$_permission" });

        // Doubling ] keeps a name inside its bracketed identifier. For properties name and a]b,
        // the body is SELECT NULL as [name], NULL as [a]]b], NULL as [id_$_permission]. With no
        // Property items, only the id_$_permission column remains.
        var permissionsColumns = securedProperties.Select(p => $"NULL as [{p?.Replace("]", "]]")}]");
        var body = $"SELECT {string.Join(", ", permissionsColumns)}";

        var securedFunction = new SecuredFunction(InstanceData, body);

        return securedFunction;
    }

    public TokenProtectedFunction GetTokenProtectedFunction()
    {
        throw new InnovatorServerException();
    }

    public Action<IDictionary<string, string>> OnAfterRegenerateSecuredFunction { get; set; }
}
