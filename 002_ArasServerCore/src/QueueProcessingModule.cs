#nullable enable

using Aras.Mediator;
using Aras.Server.Replication;

namespace Aras.Server.Core
{
  /// <summary>
  /// Hands the action processor to a new QueueProcessingCycle for each request; the cycle's
  /// actions reach the services they need through their handlers.
  /// </summary>
  internal class QueueProcessingModule : IQueueProcessingModule
  {
    private readonly IActionProcessor _actionProcessor;

    public QueueProcessingModule(IActionProcessor actionProcessor)
    {
      _actionProcessor = actionProcessor;
    }

    /// <summary>
    /// Each call builds a new cycle bound to the given inDom, so cycles share the services but
    /// never request state.
    /// </summary>
    public QueueProcessingCycle GetQueueProcessingCycle(System.Xml.XmlDocument inDom)
    {
      return new QueueProcessingCycle(_actionProcessor, inDom);
    }
  }
}
