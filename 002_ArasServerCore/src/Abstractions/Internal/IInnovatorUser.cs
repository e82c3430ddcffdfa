/*
 * User operations in request and response document style: changing a password and reading or
 * setting the working directory.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IInnovatorUser
    {
        void ChangeUserPassword(XmlDocument inDom, XmlDocument outDom);
        void GetUserWorkingDirectory(XmlDocument itemDom, XmlDocument responseDom);
        void SetUserWorkingDirectory(XmlDocument itemDom, XmlDocument responseDom);
    }
}
