/*
 * Validates a request XmlDocument and returns no result.
 */
namespace Aras.Server.Core
{
    using System.Xml;

    internal interface IRequestXmlValidator
    {
        void Validate(XmlDocument requestXml);
    }
}
