/*
 * Logs off from request XML, or with unlock and system-event flags.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ILogoffModule
    {
        void Logoff(XmlDocument inDom, XmlDocument outDom);

        void Logoff(bool performUnlock, bool performSystemEvents);
    }
}
