using System.Xml;

namespace Aras.Server.Core.MethodInvocation.MethodConfig
{
    internal interface IMethodConfigAccessor
    {
        XmlElement GetTemplateNode(string name);
        XmlElement GetSupportNode(string name);
        XmlNodeList GetReferences();
    }
}
