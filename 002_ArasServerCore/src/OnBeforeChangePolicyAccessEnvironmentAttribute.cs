/*
 * Blocks a change to a policy access environment attribute while any MAC policy still uses it. The
 * id comes from the request AML, and MacService finds the attribute and the policies that
 * reference it. The error text is the mp_ForbidRemovingEnvironmentAttribute message, filled with
 * the attribute name and the policy names.
 */
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core
{
	internal sealed class OnBeforeChangePolicyAccessEnvironmentAttribute : IInternalMethod
	{
		private readonly MacService _macService;
		private readonly Abstractions.Internal.IErrorLookup _errorLookup;
		private readonly IServerConnection _serverConnection;

		public OnBeforeChangePolicyAccessEnvironmentAttribute(
			Abstractions.Internal.IErrorLookup errorLookup,
			IServerConnection serverConnection,
			IDatabase database,
			ICacheItemType cacheItemType,
			ICacheProperties cacheProperties,
			ICacheIdentity cacheIdentity,
			ICachePermissions cachePermissions,
			IXProperties xProperties,
			ISessionI18nProvider sessionI18NProvider)
		{
			var innovator = new Innovator(serverConnection);
			_macService = new MacService(
				innovator,
				database,
				cacheItemType,
				cacheProperties,
				cacheIdentity,
				cachePermissions,
				errorLookup,
				xProperties,
				sessionI18NProvider);
			_errorLookup = errorLookup;
			_serverConnection = serverConnection;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var requestItem = new Item(_serverConnection, string.Empty);
			// The whole request is loaded into a fresh Item only to read its id.
			requestItem.loadAML(inDom.OuterXml);
			var id = requestItem.getID();

			var attributeInfo = _macService.GetEnvironmentAttribute(id);
			var policies = _macService.GetMacPoliciesThatUseEnvironmentAttribute(attributeInfo);

			// Example: if policies A and B use attribute X, the message is formatted with X and
			// "A, B".
			if (policies.Any())
			{
				throw new InnovatorServerException(string.Format(
					CultureInfo.InvariantCulture,
					_errorLookup.Lookup("mp_ForbidRemovingEnvironmentAttribute"),
					attributeInfo.Name,
					string.Join(", ", policies.Select(p => p.Name).ToArray())));
			}
		}
	}
}
