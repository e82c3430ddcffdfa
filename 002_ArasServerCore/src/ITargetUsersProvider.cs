/*
 * Declares a lookup that returns TargetUser entries for a list of aliases, a message id and the
 * message creator's id.
 */
using Aras.Server.SSVC.Notifications;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal interface ITargetUsersProvider
    {
        IList<TargetUser> GetTargetUsers(IList<string> aliases, string messageId, string messageCreatorId);
    }
}
