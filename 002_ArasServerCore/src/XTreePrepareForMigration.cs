/*
 * Runs before a classification tree is updated or deleted and records migration data for it in the
 * request-state map XTreeBeforeUpdateInfo, creating that map on first use. For an update the tree
 * id is the event's Id, and for a delete it is the first id of IdList. The entry holds what
 * IXProperties.XTreePrepareForMigration returns. For any other event, the request item's id
 * property becomes the key with a null value.
 */
using System.Xml;
using Aras.Server.Core.ExtendedClassification.DataMigration;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class XTreePrepareForMigration : IInternalMethod
  {
    private readonly IContextState _requestState;
    private readonly IErrorLookup _errorLookup;
    private readonly IXProperties _xProperties;

    public XTreePrepareForMigration(
      IContextState requestState,
      IErrorLookup errorLookup,
      IXProperties xProperties)
    {
      _requestState = requestState;
      _errorLookup = errorLookup;
      _xProperties = xProperties;
    }

    public void Main(
      XmlDocument inDom,
      XmlDocument outDom,
      object eventData)
    {
      OnBeforeUpdateEventArgs updateEventArgs = eventData as OnBeforeUpdateEventArgs;
      OnBeforeDeleteEventArgs deleteEventArgs = eventData as OnBeforeDeleteEventArgs;
      string ownerXTreeId = null;
      if (updateEventArgs != null || deleteEventArgs != null)
      {
        // Only the first id of a delete is recorded; for example, deleting trees A and B stores an
        // entry for A alone.
        ownerXTreeId = updateEventArgs?.Id ?? deleteEventArgs.IdList.First();
      }
      Dictionary<string, XTreeMigrationModel> xTreeBeforeUpdateInfo = GetXTreeBeforeUpdateInfoFromRequestState();
      XmlNode classificationTree = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      if (!string.IsNullOrEmpty(ownerXTreeId))
      {
        xTreeBeforeUpdateInfo[ownerXTreeId] = _xProperties.XTreePrepareForMigration(ownerXTreeId);
      }
      else
      {
        xTreeBeforeUpdateInfo[XmlItem.GetItemProperty(classificationTree, "id")] = null;
      }
    }

    private Dictionary<string, XTreeMigrationModel> GetXTreeBeforeUpdateInfoFromRequestState()
    {
      var res = (Dictionary<string, XTreeMigrationModel>)_requestState["XTreeBeforeUpdateInfo"];
      if (res == null)
      {
        res = new Dictionary<string, XTreeMigrationModel>();
        _requestState.Add("XTreeBeforeUpdateInfo", res);
      }

      return res;
    }
  }
}
