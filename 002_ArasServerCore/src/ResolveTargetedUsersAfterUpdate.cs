/*
 * After a secure message is updated, notifies only the identities newly mentioned in it. Main
 * reads a string array stored in the request context under newMentionIdentities and resolves it to
 * target users with ITargetUsersProvider, using the message id and creator. When any users result,
 * it creates a conversion task from the "SSVC.UpdateNotification.Rule" rule, carrying the message
 * with its target_users JSON. The request is echoed as the response whether or not a task is made.
 * Nothing is resolved when Force.Disable.SSVC.Notifications is exactly "1".
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Aras.ConversionFramework.Models;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class ResolveTargetedUsersAfterUpdate: IInternalMethod
    {

        private const string NewMentionIdentitiesKey = "newMentionIdentities";

        private readonly Innovator _innovator;

        private readonly IContextState _requestState;

        private readonly IErrorLookup _errorLookup;

        private readonly IInnovatorVariables _innovatorVariables;

        private readonly Aras.IOM.IServerConnection _serverConnection;

        private readonly ITargetUsersProvider _targetUsersProvider;

        private readonly ISecurityPermissions _secPermissions;

        public ResolveTargetedUsersAfterUpdate(
            IContextState requestState,
            IErrorLookup errorLookup,
            IInnovatorVariables innovatorVariables,
            Aras.IOM.IServerConnection serverConnection,
            ITargetUsersProvider targetUsersProvider,
            ISecurityPermissions secPermissions)
        {
            _requestState = requestState;
            _errorLookup = errorLookup;
            _innovatorVariables = innovatorVariables;
            _serverConnection = serverConnection;
            _innovator = new Aras.IOM.Innovator(_serverConnection);
            _targetUsersProvider = targetUsersProvider;
            _secPermissions = secPermissions;
        }

        /// <summary>
        /// Returns null when the key is absent or holds something other than a string array, and
        /// Main treats that like an empty list.
        /// </summary>
        private static string[] GetNewMentionIdentities(IContextState requestState)
        {
            return requestState.Contains(NewMentionIdentitiesKey) ? requestState[NewMentionIdentitiesKey] as string[] : null;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            if (!IsSsvcNotificationEnabled())
            {
                Aras.Net.XmlHelper.LoadXml(outDom, inDom.OuterXml);
                return;
            }

            var newMentionIdentities = GetNewMentionIdentities(_requestState);
            if (newMentionIdentities != null && newMentionIdentities.Any())
            {
                // The Item wraps the incoming request document and its request item, so getID and
                // getProperty read the updated message.
                var secureMessage = _innovator.newItem();
                secureMessage.dom = inDom;
                secureMessage.node = Soap.GetNotNullRequestItem(inDom, _errorLookup);

                var itemId = secureMessage.getID();
                var createdById = secureMessage.getProperty("created_by_id");

                var targetUsers = _targetUsersProvider.GetTargetUsers(newMentionIdentities, itemId, createdById);
                // An empty provider result creates no task.
                if (targetUsers.Any())
                {
                    CreateNotificationTask(secureMessage, targetUsers);
                }
            }

            // The response is echoed here when notifications are enabled; the early return above
            // echoes it when they are disabled.
            Aras.Net.XmlHelper.LoadXml(outDom, inDom.OuterXml);
        }
        private bool IsSsvcNotificationEnabled()
        {
            return !string.Equals(
                "1",
                _innovatorVariables.GetVariableValue("Force.Disable.SSVC.Notifications", "0"),
                System.StringComparison.Ordinal);
        }
        /// <summary>
        /// Stores the users as JSON in target_users, the property ProcessSSVCNotifications
        /// deserializes, then creates a task whose user data is the whole request document; the
        /// returned task id is not used.
        /// </summary>
        private void CreateNotificationTask(Item secureMessage, IEnumerable<Aras.Server.SSVC.Notifications.TargetUser> targetUsers)
        {
            var targetUsersJson = Newtonsoft.Json.JsonConvert.SerializeObject(targetUsers);
            secureMessage.setProperty("target_users", targetUsersJson);

            var ssvcNotificationTaskCreator = new SsvcNotificationTaskCreator(_serverConnection, "SSVC.UpdateNotification.Rule", _secPermissions);
            ssvcNotificationTaskCreator.CreateTask(secureMessage.dom.OuterXml);
        }
    }
}
