/*
 * Declares the page customization states that the list web service serializes under its SOAP
 * namespace.
 */
namespace Aras.WebServices.Sharepoint
{
    using System.Xml.Serialization;

    [System.Xml.Serialization.XmlType(Namespace="http://schemas.microsoft.com/sharepoint/soap/")]
    public enum CustomizedPageStatus {

        None,

        Uncustomized,

        Customized,
    }
}
