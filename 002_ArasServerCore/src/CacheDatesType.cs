namespace Aras.Server.Core
{
    /// <summary>
    /// The kinds of metadata whose modification dates the client asks for by name (the Type of a
    /// metadata request). Unknown, and any name not listed, stands for the ItemType dates.
    /// </summary>
    public enum CacheDatesType
    {
        Unknown = 0,
        RelationshipType,
        Form,
        List,
        Identity,
        Method,
        ConfigurableUI,
        ConfigurableUIControls,
        ConfigurableUICommands,
        PresentationConfiguration,
        CommandBarSection,
        ContentTypeByDocumentItemType,
        XClassificationTree,
        LifeCycleState
    }
}
