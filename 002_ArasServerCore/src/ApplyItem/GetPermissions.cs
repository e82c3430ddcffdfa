using System;
using System.Xml;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Returns permissions for given item types or given item
/// </summary>
/// <param name="InDom">
/// &lt;Item type=''&gt;
///	   &lt;Permissions-Type&gt;
///		   &lt;Permission data-type=''&gt;&lt;/Permission&gt;
///		   &lt;Permission action=''&gt;&lt;/Permission&gt;
///		   &lt;Permission data-type=''&gt;&lt;/Permission&gt;
///	   &lt;/Permissions-Type&gt;
///    &lt;id&gt;&lt;/id&gt;
///    &lt;IsItemInIO&gt; - true/false (an attribute that defines whether such permissions are allocated to an
///    item(value 'true'), or to all item types (value 'false'
///	&lt;/IsItemInIO&gt;
/// &lt;/Item&gt;
/// </param>
/// <param name="OutDom"></param>
[ItemAction("getPermissions")]
[SoapAction("GetPermissionsForClient")]
internal sealed record GetPermissions (XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the "getPermissions" item action and the GetPermissionsForClient SOAP action. Reading
/// the request layout, including IsItemInIO, and writing the result into OutDom are left to the
/// permissions service.
/// </summary>
internal sealed class GetPermissionsHandler : IActionHandler<GetPermissions>
{
    private readonly IPermissions _permissions;

    public GetPermissionsHandler(IPermissions permissions)
        => _permissions = permissions;

    public void Invoke(GetPermissions action) => _permissions.GetPermissions(action.InDom, action.OutDom);
}
