/*
 * Returns the forums for a user: the request item's id if given, otherwise the logged-on user's
 * Aras id. The license check runs before the request is read, and the manager's XML result
 * replaces the whole output document.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;
using System.Xml;

namespace Aras.Server.Core
{
	internal class GetForumsForUser : IInternalMethod
	{
		private readonly IErrorLookup _errorLookup;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly ISSVCManager _ssvcManager;

		public GetForumsForUser(IErrorLookup errorLookup, ILogonUserInfo logonUserInfo, ISSVCManager ssvcManager)
		{
			_errorLookup = errorLookup;
			_logonUserInfo = logonUserInfo;
			_ssvcManager = ssvcManager;
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			_ssvcManager.EnsureConsumeLicense();
			var item = Soap.GetNotNullRequestItem(inDom, _errorLookup);

			var userId = item.GetItemProperty("id");
			if (string.IsNullOrEmpty(userId))
			{
				userId = _logonUserInfo.ArasUserId;
			}

			var result = _ssvcManager.GetForumsForUser(userId);

			outDom.RemoveAll();
			BaseXml.ImportNode(result.DocumentElement, outDom, outDom);
		}
	}
}
