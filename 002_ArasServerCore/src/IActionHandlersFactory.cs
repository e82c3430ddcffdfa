/*
 * Declares a factory that turns an action name string into a handler, with separate lookups for
 * plain actions, actions needing extra info, relationship actions and SOAP actions.
 */
using Aras.Server.Core.ApplyItem;
using Aras.Server.Core.Interfaces;

namespace Aras.Server.Core
{
    internal interface IActionHandlersFactory
    {
        IActionHandler CreateHandlerForAction(string actionString);
        IItemActionWithAdditionalInfoHandler CreateHandlerForActionWithAdditionalInfo(string actionString);
        IItemRelationshipActionHandler CreateHandlerForRelashionshipAction(string relActionString);
        IActionHandler CreateHandlerForSoapAction(string soapActionName);
    }
}
