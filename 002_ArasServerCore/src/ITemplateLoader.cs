/*
 * Declares template loading, either returned as an XmlDocument or loaded into a supplied one.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ITemplateLoader
    {
        XmlDocument GetTemplate(string template);
        void LoadTemplate(XmlDocument outDom, string template);
    }
}
