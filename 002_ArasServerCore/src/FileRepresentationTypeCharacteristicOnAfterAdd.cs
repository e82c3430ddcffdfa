/*
 * After a file representation type characteristic is added, takes the id of the request item,
 * loads that characteristic's info by id and defines the extended property the info describes.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.FileRepresentations;

namespace Aras.Server.Core
{
  internal class FileRepresentationTypeCharacteristicOnAfterAdd : IInternalMethod
  {
    private readonly Innovator _innovator;
    private readonly IFileRepresentationXProperties _fileRepresentationXProperties;
    public FileRepresentationTypeCharacteristicOnAfterAdd(IFileRepresentationXProperties fileRepresentationXProperties, IServerConnection serverConnection)
    {
      _fileRepresentationXProperties = fileRepresentationXProperties;
      _innovator = new Innovator(serverConnection);
    }
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      string charId = _innovator.getItemInDom(inDom).getID();
      // The info is looked up by the id string here, not built from the request Item as in the
      // update handler.
      CharacteristicInfo characteristicInfo = _fileRepresentationXProperties.GetCharacteristicInfo(charId);
      _fileRepresentationXProperties.DefineXProperty(characteristicInfo);
    }
  }
}
