/*
 * Maps the GetIdentityList SOAP action to a mediator action whose handler passes the request and
 * response XML documents straight to IPermissions.GetIdentityList.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("GetIdentityList")]
	internal sealed record GetIdentityList(XmlDocument InDom, XmlDocument OutDom) : IAction;

	internal sealed class GetIdentityListHandler : IActionHandler<GetIdentityList>
	{
		private readonly IPermissions _permissions;

		public GetIdentityListHandler(IPermissions permissions)
		{
			_permissions = permissions;
		}

		public void Invoke(GetIdentityList action)
		{
			_permissions.GetIdentityList(action.InDom, action.OutDom);
		}
	}
}
