/*
 * Declares user actions for changing a password and for reading or setting the working directory.
 * Each takes request and response XmlDocuments.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IInnovatorUser
    {
        void ChangeUserPassword(XmlDocument inDom, XmlDocument outDom);
        void GetUserWorkingDirectory(XmlDocument itemDom, XmlDocument responseDom);
        void SetUserWorkingDirectory(XmlDocument itemDom, XmlDocument responseDom);
    }
}
