/*
 * Collects work that a server transaction defers and runs it later. The deferred work is queued
 * post methods, promote emails rendered from items, workflow emails, relationship sources whose
 * occurrence counts must be checked, and per-item-type counters for default permissions. Callers
 * queue entries through the add methods and then drain them. TransactionExecutePostMethods applies
 * each queued item in its own database transaction and queues promote emails for each one that
 * commits. The send methods dispatch emails under a granted identity and then empty their store.
 * TransactionCheckItemsRelationshipsInternal validates relationship counts and then checks default
 * permissions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Core.Interfaces;
using Aras.Server.Mailing.Abstractions.Internal.SendEmailIdentity;
using Aras.VisualBasic.CompilerServices;
using Microsoft.Extensions.Logging;

using System.Text.RegularExpressions;


namespace Aras.Server.Core
{
  internal class TransactionInternal : ITransaction
  {
    /// <summary>
    /// Splits a promote email key built as "stateId:transitionId:itemId"; group 1 is read as the
    /// state id and group 2 as the transition id.
    /// </summary>
    private static readonly Regex RegEx = new Regex(@"(.*):(.*):(.*)",
      RegexOptions.Compiled);

    /// <summary>
    /// Matches Envelope and Body by local name, accepting either the SOAP 1.1 envelope namespace or
    /// no namespace at all.
    /// </summary>
    private const string SoapBodyXPath =
      "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
      "/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]";

    private const string SoapResultXPath = SoapBodyXPath + "/Result";

    private const string SoapFaultXPath = SoapBodyXPath +
      "/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]";

    /// <summary>
    /// Drained in insertion order by TransactionExecutePostMethods.
    /// </summary>
    private readonly Queue<TransactionItem> _transactionPostMethodsQueue = new();
    /// <summary>
    /// Maps a relationship type name to the source item ids whose relationship counts are checked
    /// at the end of the transaction.
    /// </summary>
    private readonly Dictionary<string, List<string>> _transactionRelsToCheckDict = new();
    /// <summary>
    /// Keyed by "sourceId:itemTypeName"; the value is a running counter, and only positive values
    /// lead to a database check.
    /// </summary>
    private readonly Dictionary<string, short> _transactionPermissionsToCheckDict = new();
    private readonly List<WorkflowEmail> _workflowEmailsList = new();
    private readonly MergeSynchronizationMgr _mergeSynchMgr;
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheLifecycle _cacheLifecycle;
    private readonly ICacheRelationshipType _cacheRelationshipType;
    private readonly IErrorLookup _errorLookup;
    private readonly IGetItem _getItem;
    private readonly ITransformation _transformation;
    private readonly IDelete _deleteItem;
    private readonly IIdentityModule _identity;
    private readonly IApplyMethod _applyMethod;
    private readonly ITransactionManager _transactionManager;
    private readonly ISecurityPermissions _secPermissions;
    private readonly IActionProcessor _actionProcessor;
    /// <summary>
    /// Created lazily by TransactionAddPromoteEmail and reset to null after sending, so null means
    /// nothing has been queued since the last send.
    /// </summary>
    private Dictionary<string, XmlNode> _transactionPromoteEmailsDict;

    public TransactionInternal(
      ICacheItemType cacheItemType,
      ICacheLifecycle cacheLifecycle,
      ICacheRelationshipType cacheRelationshipType,
      IErrorLookup errorLookup,
      IGetItem getItem,
      ITransformation transformation,
      IApplyMethod applyMethod,
      IDelete delete,
      IIdentityModule identity,
      ITransactionManager transactionManager,
      ISecurityPermissions secPermissions,
      IActionProcessor actionProcessor)
    {
      _cacheItemType = cacheItemType;
      _cacheLifecycle = cacheLifecycle;
      _cacheRelationshipType = cacheRelationshipType;
      _errorLookup = errorLookup;
      _getItem = getItem;
      _transformation = transformation;
      _deleteItem = delete;
      _identity = identity;
      _applyMethod = applyMethod;
      _transactionManager = transactionManager;

      // The merge manager is built around this instance, and the lock and unlock calls below
      // delegate to it.
      _mergeSynchMgr = new MergeSynchronizationMgr(this);
      _secPermissions = secPermissions;
      _actionProcessor = actionProcessor;
    }

    public void LockMergeForKey(string key)
    {
      _mergeSynchMgr.Lock(key);
    }

    public void UnlockMerge()
    {
      _mergeSynchMgr.Unlock();
    }

    /// <summary>
    /// Pulls the request item out of the document with Soap.GetNotNullRequestItem and queues it
    /// like TransactionAddPostMethod does.
    /// </summary>
    internal void TransactionAddPostMethodInternal(XmlDocument itemDom,
      string action, string newStateId, string transitionId)
    {
      var itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
      TransactionAddPostMethod(itemNode, action, newStateId, transitionId);
    }

    /// <summary>
    /// Only the element reference is stored; it is deep-copied into a fresh document when the queue
    /// is executed.
    /// </summary>
    public void TransactionAddPostMethod(XmlElement item,
      string action, string newStateId, string transitionId)
    {
      _transactionPostMethodsQueue.Enqueue(new TransactionItem(item, action,
        newStateId, transitionId));
    }

    /// <summary>
    /// Decides whether any email is configured for the transition or the target state. If one is,
    /// it runs reqXml as a get and stores every returned Item under "stateId:transitionId:itemId".
    /// It returns false only when that get faults and true otherwise, even when nothing was stored.
    /// </summary>
    public bool TransactionAddPromoteEmail(string stateId, string transactionId, string reqXml)
    {
      // The dictionary is created on any call, so HasPromoteEmails reports true afterwards even if
      // no email turned out to be needed.
      if(_transactionPromoteEmailsDict == null)
        _transactionPromoteEmailsDict = new Dictionary<string, XmlNode>();

      var needToSendEmail = false;
      if(!string.IsNullOrEmpty(transactionId))
      {
        var itemType = _cacheItemType.GetItemType(CriteriaType.Name, "Transition EMail");
        // Looks for Transition EMail rows whose source is the transition; a single row is enough
        // to require sending.
        var query = "SELECT id " + "\r\n" +
                    "FROM   " + _transactionManager.InnovatorDatabase.GetTableName(itemType) +
                    "\r\n" +
                    "WHERE  source_id = @id ";
        var parameters = new InnovatorDBCommandParameterCollection();
        parameters.Add("@id", InnovatorDataType.string_, transactionId);

        var dbResultSet = _transactionManager.InnovatorDatabase.ExecuteSelectCommand(query, parameters);
        if(!dbResultSet.Eof)
        {
          needToSendEmail = true;
        }
      }

      // The lifecycle state is consulted only when the transition alone did not already require an
      // email.
      if(stateId.NotEmpty() && !needToSendEmail &&
        _cacheLifecycle.GetLCSInfo(stateId).HasEmail)
      {
        needToSendEmail = true;
      }

      if(needToSendEmail)
      {
        var reqDom = BaseXml.CreateNewXMLDocument();
        var resultDom = BaseXml.CreateNewXMLDocument();
        reqDom.LoadXml(reqXml);

        _getItem.GetItem(reqDom, resultDom);

        if (Soap.HasAnyFault(resultDom))
        {
          return false;
        }

        var renderedEmailItems = resultDom.SelectNodes(SoapResultXPath + "/Item");
        // Example: state "S", transition "T" and a returned item with id "I" give the key "S:T:I";
        // a later call producing the same key replaces the stored element.
        for(var i = 0; i < renderedEmailItems.Count; ++i)
        {
          var renderedEmailItem = (XmlElement)renderedEmailItems[i];
          _transactionPromoteEmailsDict[stateId + ":" + transactionId + ":" +
            renderedEmailItem.GetAttribute("id")] = renderedEmailItem;
        }
      }

      return true;
    }

    public void AddWorkflowEmail(WorkflowEmail emailPropsDict)
    {
      _workflowEmailsList.Add(emailPropsDict);
    }

    /// <summary>
    /// Records the source only when the relationship type has a MinOccurs or MaxOccurs limit and
    /// both the source id and the type's SourceId are non-empty; sourceId is not modified despite
    /// being passed by ref.
    /// </summary>
    public void TransactionAddRelToCheckIfNeed(RelationshipTypeInfo reltype,
      ref string sourceId)
    {
      if((!reltype.MinOccurs.HasValue && !reltype.MaxOccurs.HasValue) ||
        sourceId.IsNullOrEmpty() || reltype.SourceId.IsNullOrEmpty())
        return;

      _transactionRelsToCheckDict.AddValueToList(reltype.Name, sourceId);
    }

    /// <summary>
    /// Keeps a signed counter per source and item type. The first call stores isDefault converted
    /// to short, and later calls add one for "1" and subtract one for anything else. Example: "1",
    /// "1", "0" gives 1, then 2, then 1, so the key is still checked.
    /// </summary>
    public void TransactionAddPermissionToCheck(string sourceId,
      string isDefault)
    {
      var itemType = _cacheItemType.GetItemType(CriteriaType.Id, sourceId);

      var key = sourceId + ":" + itemType.Name;
      if(!_transactionPermissionsToCheckDict.TryGetValue(key, out var factor))
        factor = (short)Conversions.ToShort(isDefault);
      else
        factor = string.Equals("1", isDefault, StringComparison.Ordinal) ? Conversions.ToShort(factor + 1) : Conversions.ToShort(factor - 1);
      _transactionPermissionsToCheckDict[key] = factor;
    }

    public bool HasPostMethods()
    {
      return _transactionPostMethodsQueue.Count > 0;
    }

    /// <summary>
    /// Applies every queued item with its own Begin/Commit or Rollback. A fault does not stop the
    /// loop; remaining items still run. Only after the queue is empty are the manager's
    /// transactions rolled back and an exception raised with the message taken from resultDom.
    /// </summary>
    public void TransactionExecutePostMethods()
    {
      if (!HasPostMethods())
      {
        return;
      }

      var resultDom = BaseXml.CreateNewXMLDocument();
      var isRollback = false;

      // resultDom is shared by every iteration, so the fault check and the final message read
      // whatever the most recent ApplyMethodInternal call left in it.
      resultDom.LoadXml("<Item />");

      while(_transactionPostMethodsQueue.Count > 0)
      {
        TransactionItem transactionItem =
          _transactionPostMethodsQueue.Dequeue();

        var currentPostMethodNode = transactionItem.Item;
        // Null entries are dropped without any database work.
        if(currentPostMethodNode == null) continue;

        var reqDom = BaseXml.CreateNewXMLDocument();
        // Importing a deep copy lets the action attribute be set without changing the element that
        // was originally queued.
        currentPostMethodNode = (XmlElement)reqDom.AppendChild(reqDom.ImportNode(currentPostMethodNode, true));
        currentPostMethodNode.SetAttribute("action", transactionItem.Action);

        _transactionManager.BeginTransaction();

        _applyMethod.ApplyMethodInternal(reqDom, resultDom);

        var node = resultDom.SelectSingleNode(SoapFaultXPath);

        if(node != null)
        {
          _transactionManager.RollbackTransaction();
          isRollback = true;
        }
        else
        {
          _transactionManager.CommitTransaction();
          // Only committed items get promote emails, requested through a minimal get by type and
          // id.
          TransactionAddPromoteEmail(transactionItem.NewStateId,
            transactionItem.TransitionId,
            $"<Item type=\"{currentPostMethodNode.GetAttribute("type")}\" id=\"{currentPostMethodNode.GetAttribute("id")}\" />");
        }
      }

      // Set when any item faulted, even if later items committed.
      if (isRollback)
      {
        _transactionManager.RollbackTransactions();
        throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, Soap.GetHumanReadableFaultMessage(resultDom));
      }
    }

    public bool HasPromoteEmails()
    {
      return _transactionPromoteEmailsDict != null;
    }

    /// <summary>
    /// Sends transition emails and then state emails for every stored rendered item while
    /// UserReaders is granted; the using block ends that grant. Afterwards the dictionary is set to
    /// null so HasPromoteEmails turns false.
    /// </summary>
    public void TransactionSendPromoteEmails()
    {
      if(_transactionPromoteEmailsDict == null)
        return;

      using (_secPermissions.GrantIdentity(SysIdentities.UserReaders))
      {
        foreach(var key in _transactionPromoteEmailsDict.Keys)
        {
          var match = RegEx.Matches(key)[0];
          var stateId = match.Groups[1].Value;
          var transitionId = match.Groups[2].Value;

          SendEmails(key, transitionId, "Transition EMail",
            "Transition Distribution");
          SendEmails(key, stateId, "State EMail",
            "State Distribution");
        }
      }

      _transactionPromoteEmailsDict = null;
    }

    /// <summary>
    /// Fetches the email relationships of the given type for sourceId and keeps those whose
    /// of_itemtype is empty or equals the rendered item's typeId. It resolves the sender's login
    /// name and substitutes the rendered item's values into subject and bodies. Then it sends one
    /// message per distribution identity found for that email relationship.
    /// </summary>
    private void SendEmails(string key, string sourceId, string emailType, string distributionType)
    {
      // An empty id, such as a promote without a transition, means there is nothing of this type
      // to send.
      if(sourceId.IsNullOrEmpty()) return;

      var reqDom = BaseXml.CreateNewXMLDocument();
      var resultDom = BaseXml.CreateNewXMLDocument();
      var secondResultDom = BaseXml.CreateNewXMLDocument();
      var userDom = BaseXml.CreateNewXMLDocument();

      reqDom.LoadXml(string.Format(CultureInfo.InvariantCulture,
        "<Item type='{0}' select='related_id, of_itemtype'><source_id>{1}</source_id></Item>",
        emailType, sourceId));

      _getItem.GetItem(reqDom, resultDom);

      if(Soap.HasAnyFault(resultDom)) return;

      XmlNodeList relItems = resultDom.SelectNodes
        (SoapResultXPath + string.Format(CultureInfo.InvariantCulture,
          "/Item[@type='{0}']", emailType));

      if(relItems.Count == 0) return;

      // The element stored by TransactionAddPromoteEmail supplies the typeId filter, the
      // substitution values and the system identity context.
      var renderedEmailItem = (XmlElement)_transactionPromoteEmailsDict[key];

      foreach(XmlElement relItem in relItems)
      {
        XmlNode emailNode = relItem.SelectSingleNode("related_id/Item");
        if(emailNode == null) continue;

        var emailTypeId = BaseXml.GetNodeElement(relItem,"of_itemtype");

        // Example: of_itemtype "A" with a rendered typeId of "B" skips this email, while an empty
        // of_itemtype matches any item type.
        if(!string.IsNullOrEmpty(emailTypeId) && !string.Equals(emailTypeId, renderedEmailItem.GetAttribute("typeId"), StringComparison.Ordinal)) continue;

        var emailSubject = BaseXml.GetNodeElement(relItem, "related_id/Item/subject");

        var emailBody = BaseXml.GetNodeElement(relItem, "related_id/Item/body_plain");

        var htmlBody = BaseXml.GetNodeElement(relItem, "related_id/Item/body_html");

        var fromUser = BaseXml.GetNodeElement(relItem, "related_id/Item/from_user");

        // Looks up the sender's login name; if the lookup faults, fromUser keeps the raw id read
        // from from_user.
        userDom.LoadXml("<Item type='User' action='get' select='login_name'>" +
          "<id>" + fromUser + "</id>" + "</Item>");
        _getItem.GetItem(userDom, secondResultDom);

        if(!Soap.HasAnyFault(secondResultDom))
        {
          fromUser = secondResultDom.SelectSingleNode(
            SoapResultXPath + "/Item/login_name").InnerText;
        }

        if(!emailSubject.IsNullOrEmpty())
          emailSubject = _transformation.Substitution(emailSubject, true, "Item", renderedEmailItem);

        if(!emailBody.IsNullOrEmpty())
          emailBody = _transformation.Substitution(emailBody, true, "Item", renderedEmailItem);

        if(!htmlBody.IsNullOrEmpty())
          htmlBody = _transformation.Substitution(htmlBody, true, "Item", renderedEmailItem);

        // The email relationship's own id is the source for its distribution rows.
        var emailId = BaseXml.GetNodeElement(relItem, "id");

        // secondResultDom is reused here as the request and resultDom as its result.
        secondResultDom.LoadXml(string.Format(CultureInfo.InvariantCulture,
          "<Item type='{0}' select='related_id'><source_id>{1}</source_id></Item>",
          distributionType, emailId));

        _getItem.GetItem(secondResultDom, resultDom);

        if(Soap.HasAnyFault(resultDom)) continue;

        XmlNodeList distributions = resultDom.SelectNodes(SoapResultXPath +
          string.Format(CultureInfo.InvariantCulture,
            "/Item[@type='{0}']", distributionType));

        foreach(XmlElement dist in distributions)
        {
          var emailItemGroupName = BaseXml.GetNodeElement(dist, "related_id/Item/name");

          var emailItemGroupId = BaseXml.GetNodeElement(dist, "related_id/Item/id");

          // Creator, Owner and Manager are resolved against the rendered item into concrete
          // identity names before sending.
          if(emailItemGroupId == SysIdentities.Creator || emailItemGroupId == SysIdentities.Owner || emailItemGroupId == SysIdentities.Manager)
          {
            emailItemGroupName = _identity.GetSystemIdentity(emailItemGroupName, renderedEmailItem);
          }

          _actionProcessor.Process(new SendEmailToIdentity(emailItemGroupName, emailSubject, emailBody, htmlBody, fromUser, null));

        }

      }
    }

    public bool HasWorkflowEmails() => _workflowEmailsList.Count > 0;

    /// <summary>
    /// Sends each queued workflow email under the UserReaders grant, then empties the list so the
    /// same messages are not sent twice.
    /// </summary>
    public void TransactionSendWorkflowEmails()
    {
      if (!HasWorkflowEmails()) return;
      using (_secPermissions.GrantIdentity(SysIdentities.UserReaders))
      {
        foreach (var workflowEmail in _workflowEmailsList)
        {
          _actionProcessor.Process(
            new SendEmailToIdentity(workflowEmail.IdentityName, workflowEmail.Subject, workflowEmail.PlainBody, workflowEmail.HtmlBody, workflowEmail.FromUser, null));
        }
      }
      _workflowEmailsList.Clear();
    }

    /// <summary>
    /// For each relationship type, it ignores deleted sources and counts each remaining source's
    /// rows. A source with rows in a relationship type excluded against this one may not have rows
    /// of its own, and it then skips the min/max limits. Other sources must satisfy non-zero
    /// MinOccurs and MaxOccurs limits. Default permissions are checked last.
    /// </summary>
    public void TransactionCheckItemsRelationshipsInternal()
    {
      var database = _transactionManager.InnovatorDatabase;
      var parameters = new InnovatorDBCommandParameterCollection();
      var nestedRelNameToAllTableNames = new Dictionary<string, string[]>();
      var excTableName = database.GetTableName("Exclusion");

      foreach(KeyValuePair<string, List<string>> pair in _transactionRelsToCheckDict)
      {
        var relTypeName = pair.Key;
        var sourceIds = pair.Value;
        var items = new Dictionary<string, long>();
        var resultListSourceIds = new List<string>();

        foreach(var itemId in sourceIds)
        {
          if(_deleteItem.IsIdDeleted(itemId)) continue;
          // A zero start keeps sources with no rows in the check; GROUP BY returns no row for
          // them, yet they can still violate MinOccurs.
          items[itemId] = 0;
          resultListSourceIds.Add(itemId);
        }

        // All sources of this type were deleted in the transaction, so no limits apply.
        if(resultListSourceIds.Count == 0) continue;

        var relType = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Name, relTypeName);

        string[] nestedRelTableNames;
        // Excluded relationship tables are cached per relationship type name for the duration of
        // this call.
        if(!nestedRelNameToAllTableNames.TryGetValue(relTypeName, out nestedRelTableNames))
        {
          // Finds relationship types linked to this one through Exclusion rows in either
          // direction, ignoring rows that link a type to itself, and reads the item type behind
          // each one.
          var query = "SELECT DISTINCT rt.name          name, " + "\r\n" +
                      "it.instance_data instance_data " + "\r\n" +
                      "FROM   " + database.GetTableName("RelationshipType") +
                      " rt, " + "\r\n" +
                      database.GetTableName("ItemType") +
                      " it " + "\r\n" +
                      "WHERE  rt.relationship_id = it.id " + "\r\n" +
                      "AND rt.id IN (SELECT related_id id " + "\r\n" +
                      "FROM   " + excTableName +
                      "\r\n" +
                      "WHERE  source_id = @id " + "\r\n" +
                      "AND related_id <> source_id " + "\r\n" +
                      "UNION " + "\r\n" +
                      "SELECT source_id id " + "\r\n" +
                      "FROM   " + excTableName +
                      "\r\n" +
                      "WHERE  related_id = @id " + "\r\n" +
                      "AND related_id <> source_id) " + "\r\n" +
                      "ORDER  BY rt.name ";
          parameters.Clear();
          parameters.Add("@id", InnovatorDataType.string_, relType.Id);
          var rsNestedRls = database.ExecuteSelectCommand(query, parameters);

          // The array is sized from the row count and filled by walking the recordset one row at a
          // time.
          nestedRelTableNames = new string[rsNestedRls.RowsNumber];
          for(var k = 0; k < nestedRelTableNames.Length; k++)
          {
            nestedRelTableNames[k] =
              database.GetTableName(rsNestedRls.GetValue<string>("instance_data"));
            rsNestedRls.MoveNext();
          }

          nestedRelNameToAllTableNames.Add(relTypeName, nestedRelTableNames);
        }

        // ItemCriteria builds the SQL clause and parameters that restrict the count to the
        // remaining source ids.
        var criteria = new ItemCriteria(_errorLookup, "source_id", resultListSourceIds);
        var query2 = "SELECT [SOURCE_ID], " + "\r\n" +
                     "COUNT(*) " + "\r\n" +
                     "FROM   " + database.GetTableName(relType) + " WITH (FORCESEEK)" + "\r\n" +
                     "WHERE  " + criteria.SqlClause +
                     "\r\n" +
                     "GROUP  BY [SOURCE_ID]";
        parameters.Clear();
        parameters.Add(criteria);
        var rsForCheck = database.ExecuteSelectCommand(query2, parameters);

        while(!rsForCheck.Eof)
        {
          // Replaces the zero default with the actual row count for each source that has rows.
          items[rsForCheck.GetValue<string>(0)] = Conversions.ToInteger(rsForCheck[1, 0]);
          rsForCheck.MoveNext();
        }


        foreach(KeyValuePair<string, long> pair2 in items)
        {
          long countRel = pair2.Value;
          var needCheckRelCount = true;

          if(nestedRelTableNames.Length > 0)
          {
            var sourceParameters = new InnovatorDBCommandParameterCollection { { "@id", InnovatorDataType.string_, pair2.Key } };
            foreach(var countQuery in nestedRelTableNames)
            {
              query2 = "SELECT COUNT(*) " + "\r\n" +
                       "FROM   " + countQuery + "\r\n" +
                       "WHERE  [SOURCE_ID] = @id";

              // Example: an excluded table has rows for the source. If countRel is 2, an
              // InternalError fault is thrown. If countRel is 0, the min/max checks are skipped
              // for this source.
              if(Conversions.ToLong(database.ExecuteSelectCommand(query2, sourceParameters)[0]) > 0)
              {
                if(countRel > 0)
                {
                  var faultDom = BaseXml.CreateNewXMLDocument();
                  Soap.SetErrorMessage(faultDom,
                    FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup(
                      "TransactionCheckItemsRelationships_InternalError"));
                  throw new InnovatorServerException(faultDom);
                }

                needCheckRelCount = false;
              }
            }
          }

          if(!needCheckRelCount)
          {
            rsForCheck.MoveNext();
            continue;
          }

          if(relType.MinOccurs != null)
          {
            var minRelCount = (long)relType.MinOccurs;

            // 0 означает, что отношение без ограничения с учётом максимального количества
            // When minimum count given is 0 then this relationship override ancestors minimum count constraint
            if(minRelCount != 0 && minRelCount > countRel)
            {
              var faultDom = BaseXml.CreateNewXMLDocument();
              Soap.SetErrorMessage(faultDom,
                FaultCodes.Aras_GeneralServerFault,
                _errorLookup.Lookup(
                  "TransactionCheckItemsRelationships_TooFewRels",
                  countRel, relTypeName,
                  minRelCount.ToString(CultureInfo.InvariantCulture)));
              throw new InnovatorServerException(faultDom);
            }
          }

          if(relType.MaxOccurs != null)
          {
            var maxRelCount = (long)relType.MaxOccurs;
            // 0 значит отношение без ограничения
            // When maximum count given is 0 then there are no restrictions
            if(maxRelCount != 0 && maxRelCount < countRel)
            {
              var faultDom = BaseXml.CreateNewXMLDocument();
              Soap.SetErrorMessage(faultDom, FaultCodes.Aras_GeneralServerFault,
                _errorLookup.Lookup("TransactionCheckItemsRelationships_TooManyRels",
                  relTypeName,
                  maxRelCount.ToString(CultureInfo.InvariantCulture)));
              throw new InnovatorServerException(faultDom);
            }
          }

          rsForCheck.MoveNext();
        }
      }

      // проверка на дефолтный permission
      // check on default permission
      TransactionCheckPermissionsInternal();
    }

    /// <summary>
    /// For each key whose counter is positive, it takes the id before the first colon and counts
    /// ALLOWED_PERMISSION rows for it that are marked as default. More than one such row raises
    /// MoreDefPerm.
    /// </summary>
    private void TransactionCheckPermissionsInternal()
    {
      var database = _transactionManager.InnovatorDatabase;

      foreach(var transactionPermission in _transactionPermissionsToCheckDict)
      {
        // Zero or negative counters mean unsetting the default outweighed setting it, so no check
        // is needed.
        if(transactionPermission.Value <= 0) continue;

        var id = transactionPermission.Key.Substring(0, transactionPermission.Key.IndexOf(':'));

        var query = "SELECT COUNT(*) " + "\r\n" +
                    "FROM   " + database.GetTableName("ALLOWED_PERMISSION") +
                    "\r\n" +
                    "WHERE  [SOURCE_ID] = @id " + "\r\n" + "AND [IS_DEFAULT] = @is_default ";

        var parameters = new InnovatorDBCommandParameterCollection { { "@id", InnovatorDataType.string_, id } , { "@is_default", InnovatorDataType.boolean_, "1" } };

        if(Conversions.ToLong(database.ExecuteSelectCommand(query, parameters)[0]) > 1)
        {
          var faultDom = BaseXml.CreateNewXMLDocument();
          Soap.SetErrorMessage(faultDom,
            FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup(
              "TransactionCheckItemsRelationships_MoreDefPerm"));
          throw new InnovatorServerException(faultDom);
        }
      }
    }
  }
}
