/*
 * Creates a conversion task for an SSVC notification through an SsvcNotificationTaskCreator bound
 * to the "SSVC.Notification.Rule" rule. The whole request XML becomes the task's user data, and
 * the new task id is returned as the response. When Force.Disable.SSVC.Notifications is exactly
 * "1", it returns at once and leaves outDom as the caller supplied it.
 */
using System.Xml;

using Aras.ConversionFramework.Management;
using Aras.ConversionFramework.Models;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class CreateSSVCNotificationTask: IInternalMethod
    {
        private readonly IInnovatorVariables _innovatorVariables;

        private readonly Aras.IOM.IServerConnection _serverConnection;
        private readonly ISsvcNotificationTaskCreator _ssvcNotificationTaskCreator;

        public CreateSSVCNotificationTask(
            IInnovatorVariables innovatorVariables,
            Aras.IOM.IServerConnection serverConnection,
            ISecurityPermissions secPermissions)
        {
            _innovatorVariables = innovatorVariables;
            _serverConnection = serverConnection;
            // The creator is built once per instance with a fixed rule name;
            // ResolveTargetedUsersAfterUpdate builds its own with a different rule.
            _ssvcNotificationTaskCreator = new SsvcNotificationTaskCreator(
                _serverConnection,
                "SSVC.Notification.Rule",
                secPermissions);
        }

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            if (IsNotificationsDisabled())
            {
                return;
            }

            IInternalMethod_Main(inDom, outDom);
        }

        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            // The InnerXml of the entire request document becomes the user data, not just the
            // request item.
            var taskId = _ssvcNotificationTaskCreator.CreateTask(inDom.InnerXml);
            UpdateResultItem(outDom, taskId);
        }
        private bool IsNotificationsDisabled()
        {
            return string.Equals(
                    "1",
                    _innovatorVariables.GetVariableValue("Force.Disable.SSVC.Notifications", "0"),
                    System.StringComparison.Ordinal);
        }

        private void UpdateResultItem(XmlDocument outDom, string taskId)
        {
            var conversionTask = new IOM.Innovator(_serverConnection).newResult(taskId);
            // Clears the response before importing, so the result element built from taskId is its
            // only content.
            outDom.RemoveAll();
            BaseXml.ImportNode(conversionTask.dom.DocumentElement, outDom, outDom);
        }
    }
}
