/*
 * After a Morphae is added or updated, regenerates the secured functions for the ItemType it now
 * points to. It then takes the id saved before the change out of the request state and also
 * regenerates that ItemType when it differs. Example: a move from A to B regenerates B, then A; an
 * unchanged A is regenerated once.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class MorphaeUpdateSecuredFunctionAfterAddUpdate(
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
    UpdateSecuredFunctionById(relatedId);
    var key = string.Format(CultureInfo.InvariantCulture, "Morphae_{0}_relatedId", morphaeId);
    
    var relatedIdBefore = (string)requestState[key];
    
    requestState.Remove(key);

    if (string.Equals(relatedId, relatedIdBefore, StringComparison.OrdinalIgnoreCase))
      return;
    
    UpdateSecuredFunctionById(relatedIdBefore);
  }
}
