/*
 * Exposes the action name and action type an action attribute declares.
 */
namespace Aras.Server.Core;

internal interface IActionAttribute
{
    string ActionName { get; }

    string ActionType { get; }
}
