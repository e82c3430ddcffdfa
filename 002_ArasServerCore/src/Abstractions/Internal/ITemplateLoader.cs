/*
 * Loads a named template either as a new XmlDocument or into outDom.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ITemplateLoader
    {
        XmlDocument GetTemplate(string template);
        void LoadTemplate(XmlDocument outDom, string template);
    }
}
