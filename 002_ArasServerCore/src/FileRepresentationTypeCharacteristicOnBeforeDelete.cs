/*
 * Before a file representation type characteristic is deleted, takes the id of the request item,
 * loads that characteristic's info by id and undefines the extended property it describes.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.FileRepresentations;

namespace Aras.Server.Core
{
  internal class FileRepresentationTypeCharacteristicOnBeforeDelete : IInternalMethod
  {
    private readonly Innovator _innovator;
    private readonly IFileRepresentationXProperties _fileRepresentationXProperties;
    public FileRepresentationTypeCharacteristicOnBeforeDelete(IFileRepresentationXProperties fileRepresentationXProperties, IServerConnection serverConnection)
    {
      _fileRepresentationXProperties = fileRepresentationXProperties;
      _innovator = new Innovator(serverConnection);
    }
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      string charId = _innovator.getItemInDom(inDom).getID();
      // The info is read here, before the delete goes ahead, while the characteristic can still be
      // found by its id.
      CharacteristicInfo characteristicInfo = _fileRepresentationXProperties.GetCharacteristicInfo(charId);
      _fileRepresentationXProperties.UndefineXProperty(characteristicInfo);
    }
  }
}
