using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Writes the framework license information into a response.
    /// </summary>
    internal interface IFrameworkLicenseInfo
    {
        void GetLicenseInfo(XmlElement item, XmlDocument outDom);
    }
}
