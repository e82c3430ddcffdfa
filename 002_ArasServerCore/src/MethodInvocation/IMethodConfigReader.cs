using System.Xml;

namespace Aras.Server.Core.MethodInvocation
{
    internal interface IMethodConfigReader
    {
        /// <summary>
        /// This method gets Method and Config Data from Database by current method name
        /// </summary>
        XmlDocument /*OK to expose Xml as intra-server data format*/ GetMethodConfig();
    }
}
