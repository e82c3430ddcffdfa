/*
 * Unless the Force.Disable.SSVC.Notifications variable is "1", asks SSVCNotificationHelper to
 * create the email digest notification task when needed. It passes along whether the request
 * item's check_existence attribute is "1". On both branches the request is then copied unchanged
 * into the response.
 */
using System.Xml;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC.Notifications;

namespace Aras.Server.Core
{
    internal class CreateSSVCEmailDigestNotificationTask: IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;
        private readonly IInnovatorVariables _innovatorVariables;

        private readonly Aras.IOM.IServerConnection _serverConnection;

        public CreateSSVCEmailDigestNotificationTask(IErrorLookup errorLookup,
            IInnovatorVariables innovatorVariables,
            Aras.IOM.IServerConnection serverConnection)
        {
            _errorLookup = errorLookup;
            _innovatorVariables = innovatorVariables;
            _serverConnection = serverConnection;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // The comparison is ordinal against "1". An unset variable falls back to "0", and any
            // other value, such as "true", leaves notifications on.
            if (!string.Equals(
                    "1",
                    _innovatorVariables.GetVariableValue("Force.Disable.SSVC.Notifications", "0"),
                    System.StringComparison.Ordinal)
            )
            {
                var checkExistence =
                    Soap.GetNotNullRequestItem(inDom, _errorLookup).GetAttribute("check_existence") == "1";
                SSVCNotificationHelper.CreateSSVCEmailDigestNotificationTaskIfNecessary(new IOM.Innovator(_serverConnection), checkExistence);
            }

            // Runs on both branches, so the caller gets its request echoed back whether or not a
            // task was created.
            Aras.Net.XmlHelper.LoadXml(outDom, inDom.OuterXml);
        }
    }
}
