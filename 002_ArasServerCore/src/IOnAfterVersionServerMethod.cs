/*
 * Contract for after-version server methods; its arguments type is AfterVersionEventArgs, without
 * the On prefix.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterVersionServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, AfterVersionEventArgs eventData
          , XmlDocument outDom);
    }
}
