/*
 * Gate that lets a digest email conversion proceed only when the scheduled interval has elapsed.
 * It throws OperationCanceledException when the admin variable disables notifications, or when the
 * current time is still before the last digest time plus time_digest_interval hours. Otherwise it
 * echoes the request into outDom. The last digest time comes from the general SSVC preferences,
 * falling back to the created_on date of the ConversionTask whose id the request carries.
 */
using System;
using System.Globalization;
using System.Security;
using Aras.IOM;
using Aras.I18NUtils;
using Aras.Net;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC.Notifications;

namespace Aras.Server.Core
{
    internal class CheckSendSchedule : IInternalMethod
    {
        private readonly IGetItem _getItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IInnovatorVariables _innovatorVariables;
        private readonly IServerConnection _serverConnection;

        public CheckSendSchedule(IGetItem getItem, IErrorLookup errorLookup, IInnovatorVariables innovatorVariables, IServerConnection serverConnection)
        {
            _getItem = getItem;
            _errorLookup = errorLookup;
            _innovatorVariables = innovatorVariables;
            _serverConnection = serverConnection;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            if (string.Equals("1", _innovatorVariables.GetVariableValue("Force.Disable.SSVC.Notifications", "0"),
                StringComparison.Ordinal))
            {
                throw new OperationCanceledException(_errorLookup.Lookup("SSVCNotifications_DisabledByAdmin"));
            }

            var innovator = new Innovator(_serverConnection);
            var notificationsPrefs = SSVCNotificationHelper.GetGeneralSSVCNotificationPreferences(innovator);
            var digestInterval = Convert.ToDouble(notificationsPrefs.getProperty("time_digest_interval"),
                CultureInfo.InvariantCulture);

            // An infinite interval could not be added to a date, so it is rejected up front as an
            // overflow.
            if (double.IsInfinity(digestInterval))
            {
                throw new OverflowException("Value was either too large or too small for a Double.");
            }

            var lastDigestScheduledTime = notificationsPrefs.getProperty("last_scheduled_digest_time_date");
            if (string.IsNullOrEmpty(lastDigestScheduledTime))
            {
                var reqItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
                var reqInDom = BaseXml.CreateNewXMLDocument();
                var resOutDom = BaseXml.CreateNewXMLDocument();

                // The id is XML-escaped before it is placed into the attribute value.
                XmlHelper.LoadXml(reqInDom, "<Item type='ConversionTask' action='get' id='" + SecurityElement.Escape(reqItem.GetAttribute("id")) +
                    "' select='created_on' />");
                _getItem.GetItem(reqInDom, resOutDom);
                reqItem = Soap.GetNotNullResponseItem(resOutDom, _errorLookup);
                lastDigestScheduledTime = XmlItem.GetItemProperty(reqItem, "created_on");
            }

            // The stored time is parsed as a local time string.
            var modifiedDate = DateTimeConverter.ParseFromLocal(null, lastDigestScheduledTime);
            var timeZone = innovator.getI18NSessionContext().GetTimeZone();

            // Lastly converted item created date + diggest interval
            if (DateTimeConverter.ParseFromLocal(null, DateTimeConverter.ToLocalString(timeZone, DateTime.UtcNow)) <
                modifiedDate.AddHours(digestInterval))
            {
                throw new OperationCanceledException(_errorLookup.Lookup("SSVCNotifications_NotScheduledTimeForDigest"));
            }

            // Passing means copying the unchanged request into the response.
            XmlHelper.LoadXml(outDom, inDom.OuterXml);
        }
    }
}
