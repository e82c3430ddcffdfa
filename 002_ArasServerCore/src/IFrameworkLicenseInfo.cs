using System.Xml;

namespace Aras.Server.Core
{
    internal interface IFrameworkLicenseInfo
    {
        void GetLicenseInfo(XmlElement item, XmlDocument outDom);
    }
}
