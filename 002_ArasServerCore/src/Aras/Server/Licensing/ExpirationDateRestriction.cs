/*
 * Passes when no expiration date is set, and also for one day past the date: an expiration on
 * yesterday's date still passes, one from two days ago fails.
 */
using System;
using System.Globalization;

namespace Aras.Server.Licensing
{
    internal class ExpirationDateRestriction : IRestriction
    {
        internal ExpirationDateRestriction(string expirationDate)
        {
            if (!string.IsNullOrEmpty(expirationDate))
            {
                // Parsed with the invariant culture, so the format does not depend on server
                // locale; text that can't be parsed throws here.
                ExpirationDate = DateTime.Parse(expirationDate, CultureInfo.InvariantCulture);
            }
        }

        internal DateTime? ExpirationDate { get; }

        public bool Complete()
        {
            return ExpirationDate == null || DateTime.Today.AddDays(-1) <= ExpirationDate;
        }
    }
}
