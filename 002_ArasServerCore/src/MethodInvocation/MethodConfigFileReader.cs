/*
 * Loads the method configuration XML straight from the file path the settings supply, with no
 * caching. The cached reader's public constructor wraps this reader.
 */
using System.IO;
using System.Xml;
using Aras.Net;

namespace Aras.Server.Core.MethodInvocation
{
    internal class MethodConfigFileReader : IMethodConfigReader
    {
        private readonly IMethodConfigSettings _methodConfigSettings;

        public MethodConfigFileReader(IMethodConfigSettings methodConfigSettings)
        {
            _methodConfigSettings = methodConfigSettings;
        }

        public XmlDocument GetMethodConfig()
        {
            var configFilePath = _methodConfigSettings.GetMethodConfigName();
            var result = BaseXml.CreateNewXMLDocument();

            // FileMode.Open throws if the file is absent. The stream is closed as soon as loading
            // ends.
            using (var fileStream = new FileStream(configFilePath, FileMode.Open, FileAccess.Read))
            {
                XmlHelper.LoadXml(result, fileStream);
            }

            return result;
        }
    }
}
