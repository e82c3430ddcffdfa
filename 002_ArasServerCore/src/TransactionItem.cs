/*
 * Holds one queued post method: its request element, the action to apply, and the state and
 * transition ids used for promote emails.
 */
using System.Xml;

namespace Aras.Server.Core
{
  internal class TransactionItem
  {
    internal XmlElement Item;
    internal string Action;
    internal string NewStateId;
    internal string TransitionId;

    internal TransactionItem(XmlElement item, string action,
      string newStateId, string transitionId)
    {
      Item = item;
      Action = action;
      NewStateId = newStateId;
      TransitionId = transitionId;
    }
  }
}
