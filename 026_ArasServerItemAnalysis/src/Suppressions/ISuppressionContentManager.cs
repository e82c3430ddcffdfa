namespace Aras.Server.ItemAnalysis.Suppressions
{
    /// <summary>
    /// One source of suppression rules (a file or an embedded resource).
    /// </summary>
    internal interface ISuppressionContentManager
    {
        /// <summary>
        /// Gets the name of the source, used in error messages.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Reads the XML text of the source.
        /// </summary>
        string GetContent();
    }
}
