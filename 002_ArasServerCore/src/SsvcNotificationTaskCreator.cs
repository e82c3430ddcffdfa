/*
 * Creates a conversion task from a ConversionRule looked up by name and stores the given text as
 * the task's user data. It points the task's internal-method event handler at
 * VCN_ProcessSSVCNotifications. CreateTask fetches the rule first, then creates the task under the
 * ConversionManager system identity and returns the task id.
 */
using System;
using System.Linq;
using Aras.ConversionFramework.Management;
using Aras.ConversionFramework.Models;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class SsvcNotificationTaskCreator: ISsvcNotificationTaskCreator
    {
        private readonly IOM.IServerConnection _iomConnection;

        private readonly string _ruleName;

        private readonly ISecurityPermissions _secPermissions;

        public SsvcNotificationTaskCreator(IOM.IServerConnection iomConnection, string ruleName, ISecurityPermissions secPermissions)
        {
            _iomConnection = iomConnection;
            _ruleName = ruleName;
            _secPermissions = secPermissions;
        }
        public string CreateTask(string userData)
        {
            var rule = GetRule();
            var conversionManager = new InnovatorConversionManager(_iomConnection);
            // The granted identity lasts only until the using block ends, covering task creation
            // but not the rule lookup.
            using (_secPermissions.GrantIdentity(SysIdentities.ConversionManager))
            {
                var conversionTask = conversionManager.CreateConversionTask(new ConversionRule { Item = rule },
                    task =>
                    {
                        task.UserData = userData;
                        // Single requires exactly one InternalMethod handler on the new task and
                        // throws otherwise.
                        task.ConversionTaskEventHandlers.Single(handler => handler.EventType == ConversionTaskEventType.InternalMethod)
                            .UserData = "VCN_ProcessSSVCNotifications";
                    });

                return conversionTask;
            }
        }

        private IOM.Item GetRule()
        {
            var rule = new IOM.Item(_iomConnection, "ConversionRule", "get");
            // levels=1 returns the rule together with its first level of relationships.
            rule.setAttribute("levels", "1");
            rule.setProperty("name", _ruleName);

            return rule.apply();
        }
    }
}
