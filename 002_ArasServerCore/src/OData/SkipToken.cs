using System;
using System.Globalization;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The $skiptoken of a paged response: how many items the pages so far held and the page size.
    /// Its text is "skip,maxPageSize", e.g. "20,10".
    /// </summary>
    internal readonly struct SkipToken
    {
        public SkipToken(int skip, int maxPageSize)
        {
            Skip = skip;
            MaxPageSize = maxPageSize;
        }

        /// <exception cref="ArgumentException">The text is not a skip token.</exception>
        public SkipToken(string token)
        {
            var parts = (token ?? string.Empty).Split(',');
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var skip)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var maxPageSize)
                || maxPageSize == 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid value \"{0}\" for $skiptoken query option", token));
            }

            Skip = skip;
            MaxPageSize = maxPageSize;
        }

        public int Skip { get; }

        public int MaxPageSize { get; }

        /// <summary>
        /// The token of the page after this one.
        /// </summary>
        public string GetTokenForNextLink()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", Skip + MaxPageSize, MaxPageSize);
        }
    }
}
