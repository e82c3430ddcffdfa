/*
 * Declares hooks around an item action: the state that BeforeAction returns is handed back to
 * AfterAction for the same action.
 */
namespace Aras.Server.Core
{
    /// <summary>
    /// Records item history around actions.
    /// </summary>
    internal interface IHistory
    {
        IActionState BeforeAction(string action, ItemTypeInfo itemType, IList<string> idlist, bool doGetInfoFromDb);
        void AfterAction(string action, ItemTypeInfo itemType, string[] idlist, Dictionary<string, string> actParams, IActionState actionState, bool isItemNew, bool isItemTheSame);
    }
}
