/*
 * Runs before a file representation is added, and writes nothing to the output document. It wraps
 * the request's Item node in an IOM Item tied to the incoming document and reads the
 * representation info from it. That info is validated, then the cached type info for its
 * representation type is fetched. The item's extended properties are filtered against that type.
 */
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.FileRepresentations;

namespace Aras.Server.Core
{
  internal class FileRepresentationOnBeforeAdd : IInternalMethod
  {
    private readonly Innovator _innovator;
    private readonly ICacheFileRepresentations _cacheFileRepresentations;
    private readonly IFileRepresentation _fileRepresentation;
    private readonly IFileRepresentationXProperties _fileRepresentationXProperties;
    private readonly IErrorLookup _errorLookup;
    public FileRepresentationOnBeforeAdd(ICacheFileRepresentations cacheFileRepresentations, IFileRepresentation fileRepresentation, IFileRepresentationXProperties fileRepresentationXProperties, IErrorLookup errorLookup, IServerConnection serverConnection)
    {
      _cacheFileRepresentations = cacheFileRepresentations;
      _fileRepresentation = fileRepresentation;
      _fileRepresentationXProperties = fileRepresentationXProperties;
      _errorLookup = errorLookup;
      _innovator = new Innovator(serverConnection);
    }
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      Item representationItem = _innovator.newItem();
      representationItem.dom = inDom;
      // The request must contain an Item node, because the info below is read from that node and
      // not from the whole document.
      representationItem.node = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      FileRepresentationInfo representationInfo = _fileRepresentation.GetFileRepresentationInfo(representationItem);
      _fileRepresentation.ValidateRepresentation(representationInfo);
      // The type comes from the cache by the id read from the request, so filtering follows
      // whichever type the new representation names.
      FileRepresentationTypeInfo representationTypeInfo = _cacheFileRepresentations.GetFileRepresentationTypeInfo(representationInfo.RepresentationTypeId);
      // Validation runs first, so filtering only happens for a representation that passed it.
      _fileRepresentationXProperties.FilterXProperties(representationItem, representationTypeInfo);
    }
  }
}
