using System.Xml;

namespace Aras.IOM
{
    /// <summary>
    /// A connection that items are applied through: it takes a request document for a SOAP action
    /// and fills the response document (a SOAP envelope with a Result or a Fault).
    /// </summary>
    public interface IServerConnection
    {
        /// <summary>
        /// Runs the action on inDom and writes the SOAP response into outDom.
        /// </summary>
        void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom);

        string getUserID();

        /// <summary>
        /// The ValidateUser response of the session (it holds the i18nsessioncontext).
        /// </summary>
        string GetValidateUserXmlResult();

        /// <summary>
        /// A link to the file in its vault.
        /// </summary>
        string getFileUrl(string fileId, UrlType type);
    }
}
