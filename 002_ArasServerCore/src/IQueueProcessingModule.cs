/*
 * Lets a module pick a queue processing cycle from an input XML document.
 */
namespace Aras.Server.Core;

using System.Xml;
using Aras.Server.Replication;


public interface IQueueProcessingModule
{
    QueueProcessingCycle GetQueueProcessingCycle(XmlDocument inDom);
}
