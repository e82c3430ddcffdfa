/*
 * Identifies a registered action by its name plus its kind, such as Item, Relationship or Soap.
 */
namespace Aras.Server.Core;

internal readonly struct ActionKey
{
    public string ActionName { get; }
    public string ActionType { get; }

    public ActionKey(string actionName, string actionType)
    {
        ActionName = actionName;
        ActionType = actionType;
    }
}
