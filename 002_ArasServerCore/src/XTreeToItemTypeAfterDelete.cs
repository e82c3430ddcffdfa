/*
 * Runs after links are deleted: it takes and removes the map that the before-delete step stored
 * under the comma-joined deleted ids. It then calls XTreeToItemTypeAfterDelete once for each key
 * and each item type listed under it.
 */
using System.Xml;
using Aras.Server.Core.ExtendedClassification.DataMigration;

namespace Aras.Server.Core
{
  internal class XTreeToItemTypeAfterDelete : IInternalMethod
  {
    private readonly IContextState _requestState;
    private readonly IXProperties _xProperties;

    public XTreeToItemTypeAfterDelete(
      IContextState requestState,
      IXProperties xProperties)
    {
      _requestState = requestState;
      _xProperties = xProperties;
    }

    public void Main(
      XmlDocument inDom,
      XmlDocument outDom,
      object eventData)
    {
      var argsData = (OnAfterDeleteEventArgs)eventData;

      // This key must match the one built before the delete; for example, ids a and b give "a,b".
      string stateKey = string.Join(",", argsData.IdList);

      var stateData = (Dictionary<string, List<ItemTypeInfo>>)_requestState[stateKey];

      _requestState.Remove(stateKey);

      foreach (string treeId in stateData.Keys)
      {
        foreach (ItemTypeInfo relItemTypeInfo in stateData[treeId])
          _xProperties.XTreeToItemTypeAfterDelete(treeId, relItemTypeInfo);
      }
    }
  }
}
