/*
 * Declares version file handling: an asynchronous store that returns a Task, an update-needed
 * check, deleting the file, and update info written into a response document at an XPath.
 */
using System.Threading.Tasks;
using System.Xml;

namespace Aras.Server.Core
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
