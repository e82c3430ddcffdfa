/*
 * Before a Morphae relationship is added or updated, saves its current related ItemType id under
 * "Morphae_<morphaeId>_relatedId", or null when none is stored yet. The after-add/update handler
 * uses it to tell whether the relationship moved to another ItemType.
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class MorphaeOnBeforeAddAndUpdate(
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
    requestState.Add(string.Format(CultureInfo.InvariantCulture, "Morphae_{0}_relatedId", morphaeId), relatedId);
  }
}
