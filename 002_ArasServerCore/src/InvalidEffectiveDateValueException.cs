/*
 * Builds the fault raised when an effective date is rejected, either because it falls before a
 * release date or before today. The internal Create factory picks a resource name from the reason
 * and formats the date in the session's time zone. It then passes the looked-up text and the
 * failed item to a private constructor that stamps the SOAP fault code. The public constructors
 * only set a message and an optional inner exception.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    public sealed class InvalidEffectiveDateValueException : InnovatorServerException
    {
        internal enum FailureReason
        {
            LessThanReleaseDate,
            LessThanToday
        }

        private InvalidEffectiveDateValueException(string faultString, IExceptionDetail itemDetails)
            : base(new XmlQualifiedName("Server.InvalidEffectiveDateValueException", "SOAP-ENV"), faultString, itemDetails)
        {
        }

        public InvalidEffectiveDateValueException()
        {
        }

        public InvalidEffectiveDateValueException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public InvalidEffectiveDateValueException(string message)
            : base(message)
        {
        }

        internal static InvalidEffectiveDateValueException Create(IErrorLookup errLookup, FailureReason reason, DateTime effectiveDateValue, FailedItemDetails failedItem, ISessionI18nContext sessionI18NContext)
        {
            string resourceName;
            switch (reason)
            {
                case FailureReason.LessThanReleaseDate:
                    resourceName = "Aras.Server.Core.InvalidEffectiveDateValueException.LessThanReleaseDate";
                    break;
                case FailureReason.LessThanToday:
                    resourceName = "Aras.Server.Core.InvalidEffectiveDateValueException.LessThanToday";
                    break;
                default:
                    // Any value outside the two enum members is rejected here, so a new
                    // FailureReason needs its own resource case.
                    throw new ArgumentOutOfRangeException("reason");
            }
            return new InvalidEffectiveDateValueException(
                errLookup.Lookup(resourceName, failedItem.Type, Aras.I18NUtils.DateTimeConverter.ToLocalString(sessionI18NContext.GetTimeZone(), effectiveDateValue)),
                failedItem);
        }
    }
}
