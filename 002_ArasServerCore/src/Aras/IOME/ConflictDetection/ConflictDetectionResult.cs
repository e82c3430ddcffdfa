namespace Aras.IOME.ConflictDetection
{
    /// <summary>
    /// One conflict that a check found.
    /// </summary>
    public class ConflictDetectionResult
    {
        /// <summary>
        /// The method of the rule that found the conflict.
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// The error that the rule's method answered with.
        /// </summary>
        public string Message { get; set; }
    }
}
