namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Tracks item changes around an action: BeforeAction returns the state that the matching AfterAction receives.
    /// </summary>
    internal interface IChangeTracker
    {
        IActionState BeforeAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist);

        void AfterAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist, Dictionary<string, string> actParams, IActionState actionState);
    }
}
