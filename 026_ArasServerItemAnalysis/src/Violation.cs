namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// One finding of an analyzer: its category, what is wrong, and where.
    /// </summary>
    internal class Violation
    {
        public Violation(string category, string message, ViolationLocation location)
        {
            Category = category;
            Message = message;
            Location = location;
        }

        public string Category { get; }

        public string Message { get; }

        public ViolationLocation Location { get; }
    }
}
