using System.Collections.Generic;

namespace Aras.Server.Core.EventData
{
    /// <summary>
    /// Interface for describing the incoming data of the current event
    /// </summary>
    internal interface IEventArgs
    {
        /// <summary>
        /// Id of the single item the event acts on.
        /// </summary>
        public string Id { get; }
        /// <summary>
        /// Ids of all items the event acts on.
        /// </summary>
        public IEnumerable<string> IdList { get; }
    }
}
