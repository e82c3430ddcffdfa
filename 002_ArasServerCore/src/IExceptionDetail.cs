using System.Xml.XPath;

namespace Aras.Server.Core
{
    public interface IExceptionDetail
    {
        IXPathNavigable ToXmlElement(IXPathNavigable faultDom);
    }
}
