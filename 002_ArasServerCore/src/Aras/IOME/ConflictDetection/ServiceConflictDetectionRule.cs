namespace Aras.IOME.ConflictDetection
{
    /// <summary>
    /// A conflict detection rule as the conflict detection service receives it.
    /// </summary>
    public class ServiceConflictDetectionRule
    {
    }
}
