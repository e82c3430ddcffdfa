/*
 * Runs after a classification tree update or delete: it runs the migration prepared earlier in the
 * request, then removes that tree's entry from XTreeBeforeUpdateInfo. For update and delete events
 * the tree id comes from the event and the stored model is read back. For any other event the id
 * comes from the request item and a null model is passed. The tree id is handed to the migration
 * for updates and other events, but null is handed over for a delete.
 */
using System.Xml;
using Aras.Server.Core.ExtendedClassification.DataMigration;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class XTreeProcessMigration : IInternalMethod
  {
    private readonly ICacheI18NHelper _cacheI18NHelper;
    private readonly IContextState _requestState;
    private readonly IErrorLookup _errorLookup;
    private readonly IXProperties _xProperties;

    public XTreeProcessMigration(
      ICacheI18NHelper cacheI18NHelper,
      IContextState requestState,
      IErrorLookup errorLookup,
      IXProperties xProperties)
    {
      _cacheI18NHelper = cacheI18NHelper;
      _requestState = requestState;
      _errorLookup = errorLookup;
      _xProperties = xProperties;
    }

    public void Main(
      XmlDocument inDom,
      XmlDocument outDom,
      object eventData)
    {
      OnAfterUpdateEventArgs updateEventArgs = eventData as OnAfterUpdateEventArgs;
      OnAfterDeleteEventArgs deleteEventArgs = eventData as OnAfterDeleteEventArgs;
      Dictionary<string, XTreeMigrationModel> beforeUpdateInfo = (Dictionary<string, XTreeMigrationModel>)_requestState["XTreeBeforeUpdateInfo"];
      XTreeMigrationModel beforeUpdateProcessInfo = null;
      string ownerXTreeId;
      if (updateEventArgs != null || deleteEventArgs != null)
      {
        ownerXTreeId = updateEventArgs != null
          ? updateEventArgs.Id
          : deleteEventArgs.IdList.First();
        // This needs the prepare step to have stored an entry for this id earlier in the same
        // request, because the dictionary indexer throws when the key is absent.
        beforeUpdateProcessInfo = beforeUpdateInfo[ownerXTreeId];
      }
      else
      {
        ownerXTreeId = XmlItem.GetItemProperty(Soap.GetNotNullRequestItem(inDom, _errorLookup), "id");
      }

      var applicationLanguages = _cacheI18NHelper.GetLanguagesList();
      _xProperties.XTreeProcessMigration(beforeUpdateProcessInfo, deleteEventArgs == null ? ownerXTreeId : null, applicationLanguages);
      beforeUpdateInfo.Remove(ownerXTreeId);
    }
  }
}
