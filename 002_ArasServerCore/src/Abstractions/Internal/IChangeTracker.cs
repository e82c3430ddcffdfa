using Aras.Server.Core.ChangeTracker;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Tracks item changes around an action: BeforeAction returns the state that the matching AfterAction receives.
    /// </summary>
    internal interface IChangeTracker
    {
        IActionState BeforeAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist);

        void AfterAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist, Dictionary<string, string> actParams, IActionState actionState);

        /// <summary>
        /// The same as BeforeAction with the name and the kind of change the action stands for.
        /// </summary>
        IActionState BeforeAction(Actions action, ItemTypeInfo itemType, string[] idlist);

        /// <summary>
        /// The same as AfterAction with the name and the kind of change the action stands for; the
        /// comment params become the token values of the history comment.
        /// </summary>
        void AfterAction(Actions action, ItemTypeInfo itemType, string[] idlist, ActionCommentParams actParams, IActionState actionState);
    }
}
