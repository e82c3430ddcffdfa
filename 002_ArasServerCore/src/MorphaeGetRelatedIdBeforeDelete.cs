/*
 * Before a Morphae relationship is deleted, saves the ItemType it points to in the request state
 * under "<morphaeId>_relatedId", because the row cannot be read after the delete.
 * MorphaeUpdateSecuredFunctionAfterDelete reads that key.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class MorphaeGetRelatedIdBeforeDelete(
  ICache cache,
  IContextState requestState,
  IDatabase database,
  IErrorLookup errorLookup,
  IPermissions permissions,
  ITokenProtectedFunctions tokenProtectedFunctions)
  : UpdateRelatedSecuredFunction(cache, database, errorLookup, permissions, tokenProtectedFunctions), IInternalMethod
{
  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    var morphaeId = GetMorphaeId(inDom);
    var relatedId = GetRelatedId(morphaeId);
    requestState[morphaeId + "_relatedId"] = relatedId;
  }
}
