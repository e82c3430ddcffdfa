namespace Aras.WebServices.Sharepoint
{
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;

    [System.Xml.Serialization.XmlType(Namespace="http://schemas.microsoft.com/sharepoint/soap/")]
    public enum CustomizedPageStatus {

        None,

        Uncustomized,

        Customized,
    }
}
