using System.Xml;

namespace Aras.Server.Core
{
    internal interface ICheckUpdateInfoManager
    {
        XmlDocument GetCheckUpdateInfo();
    }
}
