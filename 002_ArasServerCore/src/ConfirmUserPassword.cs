/*
 * Rejects a request whose password and confirm_password elements differ, putting a general server
 * fault with the looked-up message into the response.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	internal class ConfirmUserPassword : IInternalMethod
	{
		private readonly IErrorLookup _errorLookup;

		public ConfirmUserPassword(IErrorLookup errorLookup)
		{
			_errorLookup = errorLookup;
		}

		private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
		{
			XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);

			string password = BaseXml.GetNodeElement(itemNode, "password");
			string confirmPassword = BaseXml.GetNodeElement(itemNode, "confirm_password");
			// Both elements must be present for the check to run, so a missing one reports
			// nothing. The comparison is ordinal, so case counts.
			if (password != null && confirmPassword != null && !string.Equals(password, confirmPassword, System.StringComparison.Ordinal))
			{
				string message = _errorLookup.Lookup("Main_PassConfPassNoMatch");
				Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
				return;
			}
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			IInternalMethod_Main(inDom, outDom);
		}
	}
}
