/*
 * After a Morphae is deleted, regenerates secured functions for the ItemType saved under
 * "<morphaeId>_relatedId" by the before-delete handler; a null saved id makes this do nothing. The
 * entry stays in the request state.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class MorphaeUpdateSecuredFunctionAfterDelete(
  ICache cache, IContextState requestState,
  IDatabase database,
  IErrorLookup errorLookup,
  IPermissions permissions,
  ITokenProtectedFunctions tokenProtectedFunctions)
  : UpdateRelatedSecuredFunction(cache, database, errorLookup, permissions, tokenProtectedFunctions), IInternalMethod
{
  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData) =>
    UpdateSecuredFunctionById((string) requestState[GetMorphaeId(inDom) + "_relatedId"]);
}
