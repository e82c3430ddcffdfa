namespace Aras.IOME.ConflictDetection
{
    /// <summary>
    /// One conflict that a check found.
    /// </summary>
    public class ConflictDetectionResult
    {
    }
}
