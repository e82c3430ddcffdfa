namespace Aras.IOME.ConflictDetection
{
    /// <summary>
    /// A conflict detection rule as the conflict detection service receives it.
    /// </summary>
    public class ServiceConflictDetectionRule
    {
        /// <summary>
        /// The server method that checks the rule, e.g. ConflictDetection_NOT_LOCKED.
        /// </summary>
        public string MethodName { get; set; }
    }
}
