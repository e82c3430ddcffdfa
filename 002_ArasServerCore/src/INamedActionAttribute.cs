namespace Aras.Server.Core
{
    /// <summary>
    /// An attribute that names an action and its kind ("Item", "Relationship" or "Soap"); the pair
    /// is the ActionKey its creator is registered and found under.
    /// </summary>
    internal interface INamedActionAttribute
    {
        string ActionName { get; }

        string ActionType { get; }
    }
}
