/*
 * Stores, checks and deletes version file data and writes update information into response
 * documents; storing is asynchronous and returns a Task.
 */
using System.Threading.Tasks;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IVersionConfig
    {
        Task StoreToVersionFile(XmlDocument inDom, XmlDocument outdom);
        bool IsUpdateNeeded();
        void DeleteVersionFile(XmlDocument outDom);
        void IncludeUpdateMessageToDom(XmlDocument outDom, string xpath);
        void GetCheckUpdateInfo(XmlDocument responseDom);
    }
}
