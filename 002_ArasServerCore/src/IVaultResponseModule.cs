/*
 * Declares a call that returns an IVaultResponseProcessor for a request document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IVaultResponseModule
    {
        IVaultResponseProcessor GetVaultResponseProcessor(XmlDocument inDom);
    }
}
