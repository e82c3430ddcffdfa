using System;
using System.Collections.Generic;
using Aras.ConversionFramework.Converter;
using Aras.ConversionFramework.Management;
using Aras.ConversionFramework.Models;
using Aras.IOM;
using Aras.Server.Core;

namespace Aras.Server.SSVC.Notifications
{
    /// <summary>
    /// Shared steps of the SSVC notification tasks: the general notification preferences, the
    /// outcome of a notification task and the creation of the e-mail digest task.
    /// </summary>
    internal static class SSVCNotificationHelper
    {
        /// <summary>
        /// The channels a user can receive notifications through; a user's flags combine them.
        /// </summary>
        [Flags]
        internal enum NotificationType
        {
            DigestNotification = 1,
            ImmediateNotification = 2,
            InAppNotification = 4
        }

        /// <summary>
        /// Id of the SSVC_Preferences item that holds the server-wide notification settings.
        /// </summary>
        internal const string GeneralPreferencesId = "860853CB7F3E44649AD4FC4F443F35A7";

        /// <summary>
        /// Name of the ConversionRule whose tasks collect and send the e-mail digest.
        /// </summary>
        internal const string EmailDigestRuleName = "SSVC.EmailDigest.Rule";

        private const string NotStartedStatus = "NotStarted";

        /// <summary>
        /// Reads the general preferences item; an error result is thrown.
        /// </summary>
        internal static Item GetGeneralSSVCNotificationPreferences(Innovator innovator)
        {
            Item preferences = innovator.newItem("SSVC_Preferences", "get");
            preferences.setID(GeneralPreferencesId);
            preferences = preferences.apply();
            if (preferences.isError())
            {
                throw new InnovatorServerException(preferences.dom);
            }

            return preferences;
        }

        /// <summary>
        /// Records the outcome on the conversion task: completed when exception is null, else
        /// failed with the exception's message.
        /// </summary>
        internal static void OnNotificationConvertCompleted(string taskId, Exception exception, IServerConnection serverConnection)
        {
            Item task = new Innovator(serverConnection).newItem("ConversionTask", "get");
            task.setID(taskId);
            task.setAttribute("select", "user_data");
            task = task.apply();
            Aras.ConversionFramework.Models.ItemContext.AssertItem(task);

            var result = exception == null
                ? new ConversionResult(new List<FileConversionResult>())
                : new ConversionResult(exception);
            new ConversionTask { Item = task }.OnConvertCompleted(result);
        }

        /// <summary>
        /// Adds a task of the e-mail digest rule; with checkExistence, only when no task of that
        /// rule is still waiting to start. The rule's event templates give the task its handlers.
        /// </summary>
        internal static void CreateSSVCEmailDigestNotificationTaskIfNecessary(Innovator innovator, bool checkExistence)
        {
            Item rule = innovator.newItem("ConversionRule", "get");
            rule.setAttribute("levels", "1");
            rule.setProperty("name", EmailDigestRuleName);
            rule = rule.apply();
            Aras.ConversionFramework.Models.ItemContext.AssertItem(rule);

            if (checkExistence)
            {
                Item waitingTasks = innovator.newItem("ConversionTask", "get");
                waitingTasks.setAttribute("select", "id");
                waitingTasks.setProperty("rule_id", rule.getID());
                waitingTasks.setProperty("status", NotStartedStatus);
                waitingTasks = waitingTasks.apply();
                if (!waitingTasks.isError() && waitingTasks.getItemCount() > 0)
                {
                    return;
                }
            }

            new InnovatorConversionManager(innovator.getConnection())
                .CreateConversionTask(new ConversionRule { Item = rule }, task => { });
        }
    }
}
