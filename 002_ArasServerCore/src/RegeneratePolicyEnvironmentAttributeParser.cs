/*
 * Regenerates the policy environment attribute parser through MacService. The constructor only
 * gathers the services MacService needs.
 */
using Aras.IOM;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core
{
	internal sealed class RegeneratePolicyEnvironmentAttributeParser : IInternalMethod
	{
		private readonly MacService _macService;

		public RegeneratePolicyEnvironmentAttributeParser(
			IServerConnection serverConnection,
			IDatabase database,
			ICacheItemType cacheItemType,
			ICacheProperties cacheProperties,
			ICacheIdentity cacheIdentity,
			ICachePermissions cachePermissions,
			Abstractions.Internal.IErrorLookup errorLookup,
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
		}

		public void Main(System.Xml.XmlDocument inDom, System.Xml.XmlDocument outDom, object eventData)
		{
			// No input is read, and every call triggers a full regeneration.
			this._macService.RegeneratePolicyEnvironmentAttributeParser();
		}
	}
}
