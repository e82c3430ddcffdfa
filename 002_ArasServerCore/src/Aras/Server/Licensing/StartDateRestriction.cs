/*
 * Passes when no start date is set, and also one day early: a start date of tomorrow already
 * passes.
 */
using System;
using System.Globalization;

namespace Aras.Server.Licensing
{
    internal class StartDateRestriction : IRestriction
    {
        internal StartDateRestriction(string startDate)
        {
            if (!string.IsNullOrEmpty(startDate))
            {
                // Parsed with the invariant culture; text that can't be parsed throws here.
                StartDate = DateTime.Parse(startDate, CultureInfo.InvariantCulture);
            }
        }

        internal DateTime? StartDate { get; }

        public bool Complete()
        {
            return StartDate == null || DateTime.Today.AddDays(1) >= StartDate;
        }
    }
}
