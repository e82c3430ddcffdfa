using System.Xml.XPath;

namespace Aras.Server.Core
{
    /// <summary>
    /// A detail that a server fault adds to its XML.
    /// </summary>
    public interface IExceptionDetail
    {
        IXPathNavigable ToXmlElement(IXPathNavigable faultDom);
    }
}
