/*
 * Blocks updates to a file representation type characteristic that would change its extended
 * property. The requested state is read from the request item, and the current state is read by
 * the same id. If the two XPropertyId values differ, a localized error is thrown. Any other update
 * passes with nothing written to the output.
 */
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.FileRepresentations;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class FileRepresentationTypeCharacteristicOnBeforeUpdate : IInternalMethod
  {
    private readonly Innovator _innovator;
    private readonly IFileRepresentationXProperties _fileRepresentationXProperties;
    private readonly IErrorLookup _errorLookup;
    public FileRepresentationTypeCharacteristicOnBeforeUpdate(IFileRepresentationXProperties fileRepresentationXProperties, IErrorLookup errorLookup, IServerConnection serverConnection)
    {
      _fileRepresentationXProperties = fileRepresentationXProperties;
      _errorLookup = errorLookup;
      _innovator = new Innovator(serverConnection);
    }
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      Item charItem = _innovator.newItem();
      charItem.dom = inDom;
      charItem.node = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      // Info built from the Item carries the values being requested, while the lookup by its id
      // below returns the values currently stored.
      CharacteristicInfo newCharInfo = _fileRepresentationXProperties.GetCharacteristicInfo(charItem);
      CharacteristicInfo oldCharInfo = _fileRepresentationXProperties.GetCharacteristicInfo(newCharInfo.Id);
      // Example: stored XPropertyId A and requested B throws; requested A returns normally.
      if (newCharInfo.XPropertyId != oldCharInfo.XPropertyId)
      {
        throw new InnovatorServerException(_errorLookup.Lookup("fr_UpdatingCharacteristicsIsNotSupported"));
      }
    }
  }
}
