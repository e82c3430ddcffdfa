/*
 * Handles an add request for a file representation. When the user belongs to none of the file
 * representation identities, the request item is first passed to the add-permission check. The
 * base add then runs, and its output document is loaded into the caller's output.
 */
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.FileRepresentations;

namespace Aras.Server.Core
{
  internal class FileRepresentationOnAdd : IInternalMethod
  {
    private readonly Innovator _innovator;
    private readonly IFileRepresentationPermissions _fileRepresentationPermissions;
    public FileRepresentationOnAdd(IFileRepresentationPermissions fileRepresentationPermissions, IServerConnection serverConnection)
    {
      _fileRepresentationPermissions = fileRepresentationPermissions;
      _innovator = new Innovator(serverConnection);
    }
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      OnAddEventArgs args = (OnAddEventArgs)eventData;
      // Members of any file representation identity skip the per-item permission check entirely.
      if (!_fileRepresentationPermissions.IsUserMemberOfAnyFileRepresentationIdentity())
      {
        Item fileRepresentationTypeItem = _innovator.getItemInDom(inDom);
        _fileRepresentationPermissions.CheckCanAddPermission(fileRepresentationTypeItem);
      }
      args.BaseAddItem(true);
      XmlHelper.LoadXml(outDom, args.OutDom.OuterXml);
    }
  }
}
