/*
 * Loads a workflow process record, either by its own id or through one of its activities, checks
 * its state and lock, and drives its lifecycle transitions. Start requires a Pending, unlocked
 * process, stamps active_date and promotes it to Active, then finds its start activity and
 * activates it. CloseOrCancelWorkflowProcess requires an Active, unlocked process, moves each
 * Active activity to the target state, completes the parent activity when the process is a
 * subprocess, and then stamps closed_date and promotes the process. Failures are raised as
 * InnovatorServerException, most of them carrying a SOAP fault built from an error-lookup key.
 */
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using System;
using System.Linq;
using System.Security;
using System.Xml;

namespace Aras.Workflow
{
  internal class WorkflowProcess : IWorkflowProcess
  {
    internal string Id { get; }
    internal string Name { get; }
    internal string ProcessOwner { get; }
    internal string CreatedById { get; }
    internal string LockedById { get; }
    internal string State { get; }
    internal string SubOf { get; }

    /// <summary>
    /// Joins ACTIVITY to WORKFLOW_PROCESS_ACTIVITY on this process id and keeps rows flagged
    /// is_start, with the boolean passed as "1". Used by Start to pick the activity to activate.
    /// </summary>
    internal string GetStartActivityId(IDatabase db, IErrorLookup errorLookup)
    {
      InnovatorDatabase database = db.InnDatabase;
      string query = @"SELECT act.id 
FROM   " + database.GetTableName("ACTIVITY") + @" act 
INNER JOIN " + database.GetTableName("WORKFLOW_PROCESS_ACTIVITY") + @" wpa 
ON act.id = wpa.related_id 
WHERE  act.is_start = @true 
AND wpa.source_id = @id ";
      var parameters = new InnovatorDBCommandParameterCollection
      {
          { "@id",  InnovatorDataType.item_ , Id},
          { "@true",  InnovatorDataType.boolean_ , "1"}
      };

      IInnovatorDataSet rs = database.ExecuteSelectCommand(query, parameters);
      // No matching row gives a localized fault from the startWorkflow_NoStart key.
      if (rs.Eof)
      {
        XmlDocument response = BaseXml.CreateNewXMLDocument();
        var fault = errorLookup.Lookup("startWorkflow_NoStart");
        Soap.SetErrorMessage(response, FaultCodes.Aras_GeneralServerFault, fault, "Workflow: startWorkflow: There is no Start-type activity in the workflow.");
        throw new InnovatorServerException(response);
      }
      
      // Checked only after Eof, so it applies to two or more rows; for example two start
      // activities throw instead of returning the first one.
      if (rs.RowsNumber > 1)
      {
        throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "Workflow: startWorkflow: Only one start activity allowed!");
      }
      return rs.GetValue<string>("id");
    }

    /// <summary>
    /// Reads the current row of rs, so the caller must have positioned it on the wanted row. SubOf,
    /// ProcessOwner and LockedById fall back to empty strings so later IsNullOrEmpty checks behave
    /// the same for null and missing values, while Name, State and CreatedById can stay null.
    /// </summary>
    internal WorkflowProcess(IInnovatorDataSet rs)
    {
      Id = rs.GetValue<string>("id");
      Name = rs.GetValue<string>("name");
      SubOf = rs.GetValue<string>("sub_of") ?? string.Empty;
      State = rs.GetValue<string>("state");
      ProcessOwner = rs.GetValue<string>("process_owner") ?? string.Empty;
      CreatedById = rs.GetValue<string>("created_by_id");
      LockedById = rs.GetValue<string>("locked_by_id") ?? string.Empty;
    }

    /// <summary>
    /// A null or empty processId returns null instead of throwing. The column list matches the
    /// seven columns the constructor reads.
    /// </summary>
    internal static WorkflowProcess CreateByProcessId(ICacheItemType cacheItemType,
      IErrorLookup errorLookup,
      IGetItem getItem,
      string processId)
    {
      if (string.IsNullOrEmpty(processId))
      {
        return null;
      }

      ItemTypeInfo itemType = cacheItemType.GetItemType(CriteriaType.Name, "Workflow Process");
      return new WorkflowProcess(
        getItem.GetItemInfoFromDatabase(itemType,
          new string[] { "id", "name", "sub_of", "state", "locked_by_id", "process_owner", "created_by_id" },
          new ItemCriteria(errorLookup, "id", processId)));
    }

    /// <summary>
    /// A null or empty activityId returns null. Otherwise the subquery selects the process whose
    /// WORKFLOW_PROCESS_ACTIVITY row has this activity as related_id. The result is then checked to
    /// be Active and unlocked before it is returned.
    /// </summary>
    internal static WorkflowProcess CreateByActivityId(
      IInnovatorDatabase innovatorDatabase,
      IErrorLookup errorLookup,
      string activityId)
    {
      WorkflowProcess process = null;
      if (!string.IsNullOrEmpty(activityId))
      {
        XmlDocument response = BaseXml.CreateNewXMLDocument();
        string query = @"SELECT id, 
name, 
sub_of, 
locked_by_id, 
state, 
process_owner, 
created_by_id 
FROM   " + innovatorDatabase.GetTableName("WORKFLOW_PROCESS") + @"
WHERE  id = (SELECT source_id 
FROM   " + innovatorDatabase.GetTableName("WORKFLOW_PROCESS_ACTIVITY") + @"
WHERE  related_id = @id) ";
        var parameters = new InnovatorDBCommandParameterCollection
        {
            { "@id", InnovatorDataType.item_, activityId }
        };


        IInnovatorDataSet rs = innovatorDatabase.ExecuteSelectCommand(query, parameters);
        // No owning process gives a fault from the FailGetWorkflowProcess key.
        if (rs.Eof)
        {
          var fault = errorLookup.Lookup("FailGetWorkflowProcess");
          Soap.SetErrorMessage(response, FaultCodes.Aras_GeneralServerFault, fault, "WorkflowProcess.CreateByActivityId: parent workflow process not found");
          throw new InnovatorServerException(response);
        }
        process = new WorkflowProcess(rs);
        process.Validate(errorLookup, "Active");
      }
      return process;
    }

    /// <summary>
    /// Checks state before lock, so a process that is both in the wrong state and locked reports
    /// the state error. State is compared ordinally, so a null State fails any expected value.
    /// </summary>
    internal void Validate(IErrorLookup errorLookup, string expectedState)
    {
      XmlDocument response = BaseXml.CreateNewXMLDocument();

      if (!string.Equals(State, expectedState, StringComparison.Ordinal))
      {
        string fault = string.Empty;
        // Only "Active" and "Pending" have lookup keys. For any other expected state the fault
        // text stays empty, but the fallback message still names that state. For example, expected
        // "Pending" with State "Active" uses startWorkflow_ProcessNotPending.
        if (string.Equals(expectedState, "Active", StringComparison.Ordinal))
        {
          fault = errorLookup.Lookup("EvaluateActivity_WorkflowProcessNotActive");
        }
        else if (string.Equals(expectedState, "Pending", StringComparison.Ordinal))
        {
          fault = errorLookup.Lookup("startWorkflow_ProcessNotPending");
        }
        Soap.SetErrorMessage(response, FaultCodes.Aras_GeneralServerFault, fault, "Workflow: EvaluateActivity: parent workflow process is not in " + expectedState + " state");
        throw new InnovatorServerException(response);
      }

      // Any non-empty LockedById, whoever holds the lock, blocks the operation with
      // ItemIsLockedException for this process id.
      if (!string.IsNullOrEmpty(LockedById))
      {
        throw ItemIsLockedException.Create(errorLookup, new FailedItemDetails("Workflow Process", CriteriaType.Id, Id));
      }
    }

    internal void CloseOrCancelWorkflowProcess(
      IInnovatorContext contextII,
      IDatabase db,
      IErrorLookup errorLookup,
      IWorkflow workflow,
      ILifecycle lifeCycle,
      ISoapActionNameTransformer soapActionNameTransformer,
      string toState)
    {
      XmlDocument response = BaseXml.CreateNewXMLDocument();
      InnovatorDatabase database = db.InnDatabase;
      // Validation runs before any activity or process row is changed.
      Validate(errorLookup, "Active");
      string query = @"SELECT [act].[ID], 
[act].[NAME], 
[act].[STATE] 
FROM   " + database.GetTableName("ACTIVITY") + @" AS [act], 
" + database.GetTableName("WORKFLOW_PROCESS_ACTIVITY") + @" AS [wpa] 
WHERE  [act].[STATE] = @state 
AND [act].[ID] = [wpa].[RELATED_ID] 
AND [wpa].[SOURCE_ID] = @id ";
      var parameters = new InnovatorDBCommandParameterCollection
      {
          { "@id",  InnovatorDataType.item_ , Id},
          { "@state",  InnovatorDataType.string_ , "Active"}
      };
      IInnovatorDataSet rs = database.ExecuteSelectCommand(query, parameters);
      // Each activity of this process that is still Active is promoted to toState one at a time,
      // in the order the query returns them.
      while (!rs.Eof)
      {
        WorkflowProcessActivity.Promote(database, lifeCycle, rs.GetValue<string>("id"), toState);
        rs.MoveNext();
      }

      // A non-empty SubOf marks a subprocess. SubOf holds the id of the parent activity, which is
      // completed automatically so the parent workflow can continue.
      if (!string.IsNullOrEmpty(SubOf))
      {
        query = @" SELECT [ID], [NAME] " +
                     " FROM " + database.GetTableName("WORKFLOW_PROCESS_PATH") + " WHERE [SOURCE_ID]=@id";
        parameters.Clear();
        parameters.Add("@id", InnovatorDataType.item_, SubOf);
        rs = database.ExecuteSelectCommand(query, parameters);
        // A parent activity with no outgoing paths cannot be completed, so this raises the
        // cancelWorkflow_InternalError fault.
        if (rs.Eof)
        {
          var fault = errorLookup.Lookup("cancelWorkflow_InternalError");
          Soap.SetErrorMessage(response, FaultCodes.Aras_GeneralServerFault, fault, "Workflow: cancelWorkflow: Executing the Auto - no Paths found");
          throw new InnovatorServerException(response);
        }

        // Every path leaving the parent activity is listed, with id and name escaped so that
        // markup characters cannot break the XML.
        string paths = "<Paths>";
        while (!rs.Eof)
        {
          paths += "<Path id='" + SecurityElement.Escape(rs.GetValue<string>("id")) + "'>" + SecurityElement.Escape(rs.GetValue<string>("name")) + "</Path>";
          rs.MoveNext();
        }
        paths += "</Paths>";

        // Complete set to 1 with the comment "Auto" asks EvaluateActivity to finish the parent
        // activity through the listed paths.
        XmlDocument request = BaseXml.CreateNewXMLDocument("<Item><Activity>" + SubOf + "</Activity><Variables /><Tasks />" + paths + "<DelegateTo /><Comments><![CDATA[Auto]]></Comments><Authentication /><Complete>1</Complete></Item>");
        workflow.EvaluateActivity(request, response);

        // EvaluateActivity reports errors in response rather than throwing, so the fault is
        // checked and rethrown here.
        if (Soap.HasAnyFault(response))
        {
          throw new InnovatorServerException(response);
        }
      }

      // The process itself is promoted only after its activities and any parent activity have been
      // handled.
      Promote(db.InnDatabase, lifeCycle, toState);

      Soap.MakeResponseMessage(response, "Ok", contextII.GetDecodedHeader("SOAPACTION"), soapActionNameTransformer);
    }

    /// <summary>
    /// A toState of "Active" stamps active_date; any other value stamps closed_date, so "Closed"
    /// and "Cancelled" both set closed_date. The time is DateTime.UtcNow. The lifecycle promotion
    /// of the "Workflow Process" item follows the date update.
    /// </summary>
    internal void Promote(IInnovatorDatabase innovatorDatabase, ILifecycle lifeCycle, string toState)
    {
      string dateColumn = string.Equals(toState, "Active", StringComparison.Ordinal) ? "[active_date]" :
                                            "[closed_date]";

      string query = @"UPDATE " + innovatorDatabase.GetTableName("WORKFLOW_PROCESS") + @"
SET    " + dateColumn + @" = @utcNow 
WHERE  [id] = @id ";
      var parameters = new InnovatorDBCommandParameterCollection
      {
          { "@id",  InnovatorDataType.item_ , Id},
          { "@utcNow",  InnovatorDataType.date_, DateTime.UtcNow }
      };
      innovatorDatabase.ExecuteSQL(query, parameters);
      lifeCycle.PromoteItem("Workflow Process", Id, toState, null);
    }

    internal void Start(IDatabase db,
      ICacheIdentity cacheIdentity,
      ICacheItemType cacheItemType,
      ICacheProperties cacheProperties,
      IInnovatorContext contextII,
      IGuidModule guid,
      IItemTypeModule itemTypeModule,
      ILifecycle lifeCycle,
      ILogonUserInfo logonUserInfo,
      IErrorLookup errorLookup,
      IVariables variables,
      IWorkflow workflow,
      IGetItem getItem,
      IAddItem addItem,
      IMethodEvaluator methodEvaluator,
      IEditItemModule editItem,
      ISecurityPermissions permissions,
      ISoapActionNameTransformer soapActionNameTransformer)
    {
      // Only a Pending, unlocked process can be started.
      Validate(errorLookup, "Pending");

      // Promotion to Active happens before the start activity is looked up, so a missing or
      // duplicated start activity is reported after this promotion has run.
      Promote(db.InnDatabase, lifeCycle, "Active");

      // GetStartActivityId is evaluated as a constructor argument, so the activity object is built
      // for the single start activity of this process.
      WorkflowProcessActivity workflowProcessActivity = new WorkflowProcessActivity(db,
                                                        cacheIdentity,
                                                        cacheItemType,
                                                        cacheProperties,
                                                        contextII,
                                                        errorLookup,
                                                        guid,
                                                        itemTypeModule,
                                                        logonUserInfo,
                                                        variables,
                                                        workflow,
                                                        getItem,
                                                        addItem,
                                                        lifeCycle,
                                                        methodEvaluator,
                                                        editItem,
                                                        GetStartActivityId(db, errorLookup),
                                                        permissions,
                                                        soapActionNameTransformer);
      workflowProcessActivity.Activate();
    }
  }
}
