using System.Xml;

namespace Aras.Server.Core.MethodInvocation.MethodConfig
{
    /// <summary>
    /// Reads templates, support code and references from the method configuration.
    /// </summary>
    internal interface IMethodConfigAccessor
    {
        XmlElement GetTemplateNode(string name);
        XmlElement GetSupportNode(string name);
        XmlNodeList GetReferences();
    }
}
