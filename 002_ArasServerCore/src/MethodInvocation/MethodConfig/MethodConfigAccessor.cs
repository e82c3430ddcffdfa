/*
 * Reads nodes from the method configuration XML through XPath queries. The document is fetched
 * from the reader again on every query.
 */
using System.Xml;

namespace Aras.Server.Core.MethodInvocation.MethodConfig
{
    internal class MethodConfigAccessor : IMethodConfigAccessor
    {
        private readonly IMethodConfigReader _methodConfigReader;
        /// <summary>
        /// No copy is held here. Each access calls GetMethodConfig, so what the reader returns
        /// decides whether queries see fresh or cached XML.
        /// </summary>
        private XmlDocument Config => _methodConfigReader.GetMethodConfig();

        public MethodConfigAccessor(IMethodConfigReader methodConfigReader)
        {
            _methodConfigReader = methodConfigReader;
        }

        /// <summary>
        /// Returns the first Template element whose name attribute equals name, or null when none
        /// matches.
        /// </summary>
        public XmlElement GetTemplateNode(string name)
        {
            var path = "/MethodConfig/Template[@name='" + name + "']";
            return (XmlElement)Config.SelectSingleNode(path);
        }

        public XmlElement GetSupportNode(string name)
        {
            return (XmlElement)Config.SelectSingleNode(MethodSupportPath(name));
        }

        /// <summary>
        /// Returns every name element under ReferencedAssemblies. The list is empty, not null, when
        /// there are none.
        /// </summary>
        public XmlNodeList GetReferences()
        {
            return Config.SelectNodes("/MethodConfig/ReferencedAssemblies/name");
        }

        private static string MethodSupportPath(string name)
        {
            // Selects a Support element by its dialect attribute, and the caller gets null when
            // nothing matches.
            return "/MethodConfig/Support[@dialect='" + name + "']";
        }
    }
}
