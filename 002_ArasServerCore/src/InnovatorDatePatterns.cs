namespace Aras.Server.Core
{
    /// <summary>
    /// Date display patterns as bit values.
    /// </summary>
    internal enum InnovatorDatePatterns
    {
        undefined = 0,

        /// <example>
        /// 11/25/2019
        /// </example>
        short_date = 1,

        /// <example>
        /// 11/25/2019 16:13
        /// </example>
        short_date_time = 2,

        /// <example>
        /// November 25, 2019
        /// </example>
        long_date = 4,

        /// <example>
        /// November 25, 2019 16:13:50
        /// </example>
        long_date_time = 8
    }
}
