using Aras.Server.Replication;
using System.Xml;

namespace Aras.Server.Core;

public interface IQueueProcessingModule
{
    /// <summary>
    /// Takes the incoming queue configuration document
    /// </summary>
    /// <param name="inDom">incoming config dom</param>
    /// <returns>Returns a QueueProcessingcycle</returns>
    public QueueProcessingCycle GetQueueProcessingCycle(XmlDocument inDom);
}
