using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Builds the information sent when the server checks for updates.
    /// </summary>
    internal interface ICheckUpdateInfoManager
    {
        XmlDocument GetCheckUpdateInfo();
    }
}
