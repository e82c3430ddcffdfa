/*
 * Builds the XML grid shown as a user's in-basket, merging rows from three sources: workflow
 * activities, project Activity2 items and FMEA Action items. GetAssignedTasks reads the request
 * flags, writes the table header and column definitions, then appends the rows each private helper
 * returns, in the order workflow, project, action. Every helper emits nine cells per row, matching
 * the nine header columns, followed by userdata entries that carry ids and lock state. Helpers
 * report problems by writing a SOAP fault or error message into the response document and
 * returning an empty string. Only a workflow fault stops the table from being written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using IDatabase = Aras.Server.Core.IDatabase;

#pragma warning disable S112 // General exceptions should never be thrown
#pragma warning disable S3776 // Cognitive Complexity of methods should not be too high
#pragma warning disable CA1822 // Mark members as static
#pragma warning disable CA2100 // Review SQL queries for security vulnerabilities

namespace Aras.Server.Core
{
  /// <summary>
  /// Implements ITasks on top of the injected caches, database, workflow service and item getter.
  /// The fields are assigned once in the constructor and only read afterwards.
  /// </summary>
  internal class TasksInternal : ITasks
  {
    /// <summary>
    /// XPath prefix that selects the SOAP Body under the Envelope by local name, accepting either
    /// the SOAP envelope namespace or no namespace. This lets the get responses below be read
    /// whether or not their elements are namespace-qualified.
    /// </summary>
    private const string soapRespPrefix = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]";

    private readonly ICacheIdentity _cacheIdentity;
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheProperties _cacheProperties;
    private readonly IDatabase _db;
    private readonly IWorkflow _workflow;
    private readonly IGetItem _getItem;
    private readonly ISessionI18nProvider _sessionI18NProvider;
    private readonly ILogonUserInfo _logonUserInfo;
    private readonly IServerConnection _iomConnection;

    /// <summary>
    /// Only stores the dependencies without checking them, so a null argument shows up only when a
    /// method that uses it runs.
    /// </summary>
    public TasksInternal(ICacheIdentity cacheIdentity, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase db, IServerConnection iomConnection, ILogonUserInfo logonUserInfo, IWorkflow workflow, IGetItem getItem, ISessionI18nProvider sessionI18NProvider)
    {
      _cacheIdentity = cacheIdentity;
      _cacheItemType = cacheItemType;
      _cacheProperties = cacheProperties;
      _iomConnection = iomConnection;
      _db = db;
      _getItem = getItem;
      _sessionI18NProvider = sessionI18NProvider;
      _logonUserInfo = logonUserInfo;
      _workflow = workflow;
    }

    /// <param name="inDom">
    ///   <params>
    ///     <workflowTasks>0|1</workflowTasks>
    ///     <projectTasks>0|1</projectTasks>
    ///     <actionTasks>0|1</actionTasks>
    ///     <inBasketViewMode>Both|Pending|Active</inBasketViewMode>
    ///   </params>
    /// </param>
    public void GetAssignedTasks(XmlDocument inDom, XmlDocument outDom)
    {
      // The predicate matches only a params element that has all four children. If any one is
      // missing, the method returns without writing anything to outDom, not even a fault.
      var paramsNode = inDom.SelectSingleNode("//params[workflowTasks and projectTasks and actionTasks and inBasketViewMode]");
      if (paramsNode == null)
      {
        return;
      }

      // The four flags are taken verbatim from InnerText. The SelectSingleNode calls cannot return
      // null here because the predicate above guaranteed each child exists.
      var workflowTasks = paramsNode.SelectSingleNode("workflowTasks").InnerText;
      var projectTasks = paramsNode.SelectSingleNode("projectTasks").InnerText;
      var actionTasks = paramsNode.SelectSingleNode("actionTasks").InnerText;
      var inBasketViewMode = paramsNode.SelectSingleNode("inBasketViewMode").InnerText;
      var userIdNode = paramsNode.SelectSingleNode("userID");
      string userID;
      // An absent, empty or whitespace-only userID falls back to the logged-on user. A non-blank
      // value is used as given, without trimming.
      if (userIdNode == null || userIdNode.InnerText.Trim().Length == 0)
      {
        userID = _logonUserInfo.ArasUserId;
      }
      else
      {
        userID = userIdNode.InnerText;
      }

      // The grid uses '|' as its delimiter and turns HTML rendering off. The thead declares the
      // nine columns that every row built by the helpers fills in order.
      var bodyStringBuilder = new StringBuilder("<table draw_grid=\"true\" delim=\"|\" enablehtml=\"false\">");
      bodyStringBuilder.Append("<thead><th></th><th><![CDATA[Type]]></th><th><![CDATA[Workflow/Project]]></th><th><![CDATA[Activity]]></th><th><![CDATA[Status]]></th><th><![CDATA[Start Date]]></th><th><![CDATA[End Date]]></th><th><![CDATA[Instructions]]></th><th><![CDATA[Assigned To]]></th></thead>");
      var startDatePattern = string.Empty;
      var endDatePattern = string.Empty;
      // Any projectTasks value other than "-1" triggers the pattern lookup, including "0". With
      // "-1" both patterns stay empty and are still passed through GetUIDatePattern below.
      if (!string.Equals(projectTasks, "-1", StringComparison.Ordinal))
      {
        // The Activity2 item type is resolved by name, and its date_start_sched and date_due_sched
        // property definitions provide the stored date patterns.
        var activityItemTypeId = _cacheItemType.GetItemType(CriteriaType.Name, "Activity2").Id;
        var sdatePropInfo = _cacheProperties.GetPropertyInfo(activityItemTypeId, "date_start_sched");
        if (sdatePropInfo == null)
        {
          Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, "Property date_start_sched is not found");
          return;
        }

        var edatePropInfo = _cacheProperties.GetPropertyInfo(activityItemTypeId, "date_due_sched");

        startDatePattern = sdatePropInfo.Pattern;
        endDatePattern = edatePropInfo.Pattern;
      }

      // Converts the stored property patterns into the UI date patterns of the current session, so
      // the header and the project date cells describe dates the same way.
      var sessionI18nContext = new Innovator(_iomConnection).getI18NSessionContext();
      startDatePattern = sessionI18nContext.GetUIDatePattern(startDatePattern);
      endDatePattern = sessionI18nContext.GetUIDatePattern(endDatePattern);

      // {0} is the start pattern, {2} the end pattern and {1} the session locale shared by both
      // date columns. Columns 5 and 6 are the ones the grid sorts as DATE.
      bodyStringBuilder.AppendFormat(
          CultureInfo.InvariantCulture,
          "<columns><column width='30' edit='NOEDIT' align='left' colname='L' order='0' /><column width='50' edit='NOEDIT' align='left' order='1' /><column width='205' edit='NOEDIT' align='left' order='2' /><column width='200' edit='NOEDIT' align='left' order='3' /><column width='70' edit='NOEDIT' align='middle' order='4' /><column width='80' edit='NOEDIT' align='middle' order='5' sort='DATE' inputformat='{0}' locale='{1}' bgInvert='false' TEXTCOLORINVERT='true'/><column width='80' edit='NOEDIT' align='middle' order='6' sort='DATE' inputformat='{2}' locale='{1}' bgInvert='false' TEXTCOLORINVERT='true'/><column width='270' edit='NOEDIT' align='left' order='7' /><column width='100' edit='NOEDIT' align='left' order='8' /></columns>",
          startDatePattern,
          sessionI18nContext.GetLocale(),
          endDatePattern);

      // Workflow rows are built first so that a workflow fault can abort the response before any
      // table is attached.
      if (string.Equals(workflowTasks, "1", StringComparison.Ordinal))
      {
        bodyStringBuilder.Append(GetAssignedWorkflowActivities(inDom, outDom));
        if (Soap.HasAnyFault(outDom))
        {
          // When Soap.HasZeroFault reports the fault, its code is replaced with
          // Aras_GeneralServerFault before returning.
          if (Soap.HasZeroFault(outDom))
          {
            Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
          }

          return;
        }
      }

      // Unlike the workflow branch, faults written by the project and action helpers are not
      // checked. The table is still written, with those sections empty.
      if (string.Equals(projectTasks, "1", StringComparison.Ordinal))
      {
        bodyStringBuilder.Append(GetAssignedProjectActivities(inBasketViewMode, userID, outDom, startDatePattern, endDatePattern));
      }

      if (string.Equals(actionTasks, "1", StringComparison.Ordinal))
      {
        bodyStringBuilder.Append(GetAssignedActionItems(inBasketViewMode, userID, outDom));
      }

      bodyStringBuilder.Append("</table>");
      // Setting InnerText stores the whole table as escaped text of a new Item element, which is
      // appended to the node that Soap.MakeBordersImplementation returns for outDom.
      Soap.MakeBordersImplementation(outDom).AppendChild(outDom.CreateElement("Item")).InnerText = bodyStringBuilder.ToString();
    }

    /// <summary>
    /// Lists Active projects that have a project_number. It then fetches Activity2 items in the
    /// requested states that are either assigned to the user's identities through a non-Complete
    /// activity2_assignment row or managed by one of them. Those items are restricted to the listed
    /// project numbers. A second get finds the assignee names. One row is written per activity
    /// whose proj_num maps to a listed project.
    /// </summary>
    private string GetAssignedProjectActivities(string inBasketViewMode, string userID, XmlDocument responseDom, string startDatePattern, string endDatePattern)
    {
      // The identity list from IdentitiesManager is placed verbatim inside the 'in' conditions of
      // both the AML and the SQL sub-select below.
      string allIdentitiesCsString = Security.IdentitiesManager.Create(_db.InnDatabase, _cacheIdentity, userID).AllIdentitiesSqlList;
      // "Both" becomes 'Pending','Active'. Any other mode becomes one quoted value with single
      // quotes doubled and XML-escaped, because it is inserted into AML text; for example Pending
      // becomes 'Pending'.
      string states = string.Equals(inBasketViewMode, "Both", StringComparison.Ordinal) ? "'Pending','Active'" : string.Format(CultureInfo.InvariantCulture, "'{0}'", inBasketViewMode.Replace("'", "''", StringComparison.Ordinal).EscapeXml());
      XmlDocument activitiesDom = BaseXml.CreateNewXMLDocument();
      XmlDocument activitiesResponseDom = BaseXml.CreateNewXMLDocument();

      string projectNumber = null;
      // Maps a project number to that project's row fields. Later, index 0, 1 and 2 are read as
      // keyed_name, id and wbs_id, following the order of the SELECT columns.
      var projectNumbers = new Dictionary<string, Array>();
      InnovatorDatabase db = _db.InnDatabase;
      string query = " SELECT keyed_name, id, wbs_id, project_number" +
             "  FROM " + db.GetTableName("Project") + " WHERE state=@str_Active AND project_number IS NOT NULL";

      InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
      parameters.Add("@str_Active", InnovatorDataType.string_, "Active");
      InnovatorDataSet selectResults = db.ExecuteSelectCommand(query, parameters);

      // No active project means no project rows. An empty string is returned and no error is
      // written.
      if (selectResults.Eof)
      {
        return string.Empty;
      }

      // The array is sized to the row count and keeps one entry per row, so a repeated project
      // number appears twice in the IN list. In the dictionary, the later row replaces the earlier
      // one.
      string[] proj_nums = new string[selectResults.RowsNumber];
      int i = 0;
      while (!selectResults.Eof)
      {
        // project_number is read as an integer and formatted with the invariant culture. This
        // string form is the key that each activity's proj_num is matched against below.
        projectNumber = ((IInnovatorDataSet)selectResults).GetValue<int>("project_number").ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(projectNumber))
        {
          proj_nums[i] = projectNumber;
          projectNumbers[projectNumber] = selectResults.Fields;
        }

        i++;
        selectResults.MoveNext();
      }

      // The template is filled as {0} states, {1} a SQL sub-select of activity ids, {2} the
      // identity list and {3} the quoted project numbers. For example, numbers 12 and 15 are
      // joined as '12','15'.
      string getActivities2Query = string.Format(CultureInfo.InvariantCulture, "<Item type='Activity2' action='get' select='status,id,proj_num,keyed_name,state,date_start_sched,date_due_sched,locked_by_id,message,managed_by_id'>" +
                        "  <state condition='in'>{0}</state>" +
                        "  <OR>" +
                        "    <id condition='in'>{1}</id>" +
                        "    <managed_by_id condition='in'>{2}</managed_by_id>" +
                        "  </OR>" +
                        "  <proj_num condition='in'>'{3}'</proj_num>" +
                        "</Item>", states, "(SELECT SOURCE_ID FROM " + db.GetTableName("activity2_assignment") + " WHERE related_id IN (" + allIdentitiesCsString + ") AND STATE != 'Complete')", allIdentitiesCsString, string.Join("','", proj_nums));

      XmlHelper.LoadXml(activitiesDom, getActivities2Query);

      _getItem.GetItem(activitiesDom, activitiesResponseDom);

      XmlNodeList xnStaticPlannedActivities2 = activitiesResponseDom.SelectNodes(soapRespPrefix + "/Result/Item[@type='Activity2']");
      // A non-zero fault or an empty result sets an error message on responseDom and yields no
      // rows. GetAssignedTasks still goes on to the action section.
      if (Soap.HasNonZeroFault(activitiesResponseDom) ||
        xnStaticPlannedActivities2.Count == 0)
      {
        Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, "No items of type Activity2 found");
        return string.Empty;
      }

      // Get WBS Activity ids.
      string[] assignment_source_ids = new string[xnStaticPlannedActivities2.Count];
      // Collects the ids of the found activities, used to restrict the assignment query that
      // follows.
      for (int i1 = 0; i1 < xnStaticPlannedActivities2.Count; i1++)
      {
        XmlElement node = (XmlElement)xnStaticPlannedActivities2[i1];
        assignment_source_ids[i1] = BaseXml.GetNodeElement(node, "id");
      }

      // Get Managed By.
      XmlDocument managedByReqDom = BaseXml.CreateNewXMLDocument();
      // activitiesDom is reloaded as the request for Activity2 Assignment rows, while
      // managedByReqDom receives the response. Expanding related_id returns the assigned
      // Identity's keyed_name for each matching activity and identity pair.
      XmlHelper.LoadXml(activitiesDom, "<Item type='Activity2 Assignment' action='get' select='related_id(keyed_name),source_id'><source_id condition='in'>'" + string.Join("','", assignment_source_ids) + "'</source_id><related_id condition='in'>" + allIdentitiesCsString + "</related_id></Item>");
      _getItem.GetItem(activitiesDom, managedByReqDom);

      // Write to response dom.
      StringBuilder activitiesBuilder = new StringBuilder();
      // One td element is reused for every cell. Each cell sets content, appends OuterXml, then
      // RemoveAll clears both children and attributes, so the date attributes do not carry over
      // into later cells.
      XmlElement td = activitiesDom.CreateElement("td");

      string locale = _sessionI18NProvider.GetSessionI18nContext().GetLocale();

      foreach (XmlElement xeStaticActivity2 in xnStaticPlannedActivities2)
      {
        string lockedById = BaseXml.GetNodeElement(xeStaticActivity2, "locked_by_id");
        // lockType is "0" when unlocked, "1" when locked by the logged-on user and "2" when locked
        // by anyone else. The comparison uses the logon user, not the userID that was requested.
        var lockType = string.IsNullOrEmpty(lockedById) ? "0" : lockedById == _logonUserInfo.ArasUserId ? "1" : "2";
        var img = string.IsNullOrEmpty(lockedById) ? string.Empty : lockedById == _logonUserInfo.ArasUserId ? GetFullPath("LockedByMe.svg", "../images") : GetFullPath("LockedByOthers.svg", "../images");
        projectNumber = BaseXml.GetNodeElement(xeStaticActivity2, "proj_num");
        // Activities whose proj_num is empty or missing from projectNumbers are skipped without a
        // row.
        if (!string.IsNullOrEmpty(projectNumber) && projectNumbers.TryGetValue(projectNumber, out var fields))
        {
          string managedBy = string.Empty;
          // The assignee name comes from the assignment found for this activity. If there is none,
          // the cached identity named by managed_by_id is used. If neither is available, the cell
          // is left blank.
          var xnManagedBy = (XmlElement)managedByReqDom.SelectSingleNode(soapRespPrefix + "/Result/Item[@type='Activity2 Assignment' and source_id='" + BaseXml.GetNodeElement(xeStaticActivity2, "id") + "']/related_id/Item[@type='Identity']/keyed_name");
          if (xnManagedBy != null)
          {
            managedBy = xnManagedBy.InnerText;
          }
          else if (xeStaticActivity2.SelectSingleNode("managed_by_id") != null)
          {
            var identityInfo = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, xeStaticActivity2.SelectSingleNode("managed_by_id").InnerText, true);
            managedBy = identityInfo != null ? identityInfo.KeyedName : string.Empty;
          }

          activitiesBuilder.Append(string.Format(CultureInfo.InvariantCulture, "<tr id='{0}'>", xeStaticActivity2.GetAttribute("id")));
          activitiesBuilder.Append(string.Format(CultureInfo.InvariantCulture, "<td><![CDATA[<img align='center' src='{0}' />]]></td>", img));
          activitiesBuilder.AppendFormat(CultureInfo.InvariantCulture, "<td><![CDATA[<img align='center' src='{0}' />]]></td>", GetFullPath("InBasketProject.svg", "../images"));

          // Column 2 shows the project's keyed_name, the first SELECT column.
          td.InnerText = Convert.ToString(fields.GetValue(0), CultureInfo.InvariantCulture);
          activitiesBuilder.Append(td.OuterXml);
          td.RemoveAll();

          td.InnerText = BaseXml.GetNodeElement(xeStaticActivity2, "keyed_name");
          activitiesBuilder.Append(td.OuterXml);
          td.RemoveAll();

          td.InnerText = BaseXml.GetNodeElement(xeStaticActivity2, "state");
          activitiesBuilder.Append(td.OuterXml);
          td.RemoveAll();

          // Date cells carry their input pattern and locale for the grid. The activity's status
          // value is also copied into bgColor.
          td.SetAttribute("type", string.Empty, "Date");
          td.SetAttribute("inputformat", string.Empty, startDatePattern);
          td.SetAttribute("locale", string.Empty, locale);
          td.InnerText = BaseXml.GetNodeElement(xeStaticActivity2, "date_start_sched");
          td.SetAttribute("bgColor", BaseXml.GetNodeElement(xeStaticActivity2, "status"));
          activitiesBuilder.Append(td.OuterXml);
          td.RemoveAll();

          td.SetAttribute("type", string.Empty, "Date");
          td.SetAttribute("inputformat", string.Empty, endDatePattern);
          td.SetAttribute("locale", string.Empty, locale);
          td.InnerText = BaseXml.GetNodeElement(xeStaticActivity2, "date_due_sched");
          td.SetAttribute("bgColor", BaseXml.GetNodeElement(xeStaticActivity2, "status"));
          activitiesBuilder.Append(td.OuterXml);
          td.RemoveAll();

          td.InnerText = BaseXml.GetNodeElement(xeStaticActivity2, "message");
          activitiesBuilder.Append(td.OuterXml);
          td.RemoveAll();

          td.InnerText = managedBy;
          activitiesBuilder.Append(td.OuterXml);
          td.RemoveAll();

          // The userdata entries let the client act on the row. Project rows have an empty
          // assignmentID, projectID comes from field 1 (id) and wbsID from field 2 (wbs_id).
          activitiesBuilder.Append("<userdata key=\"assignmentType\" value=\"project\" />");
          activitiesBuilder.Append("<userdata key=\"projectID\"      value=\"" + fields.GetValue(1) + "\" />");
          activitiesBuilder.Append("<userdata key=\"assignmentID\"   value=\"\" />");
          activitiesBuilder.Append("<userdata key=\"lockType\"       value=\"" + lockType + "\" />");
          activitiesBuilder.Append("<userdata key=\"activityID\"     value=\"" + xeStaticActivity2.GetAttribute("id") + "\" />");
          activitiesBuilder.Append("<userdata key=\"activityType\"\tvalue=\"Activity2\" />");
          activitiesBuilder.Append("<userdata key=\"wbsID\"\t\t\t\t\tvalue=\"" + fields.GetValue(2) + "\" />");
          activitiesBuilder.Append("</tr>");
        }
      }

      return activitiesBuilder.ToString();
    }

    /// <summary>
    /// Fetches FMEA Action items owned by any of the user's identities in the requested states. For
    /// each one without milestone_actual_date, it finds the owning DFMEA, or else the Process
    /// Planner, through a chain of relationship tables. It turns the source's part id into an item
    /// number and emits a row only when a source was found.
    /// </summary>
    private string GetAssignedActionItems(string inBasketViewMode, string userID, XmlDocument responseDom)
    {
      Innovator inno = new Innovator(_iomConnection);
      IInnovatorDatabase db = _db.InnDatabase;
      string allIdentitiesCsString = Security.IdentitiesManager.Create(db, _cacheIdentity, userID).AllIdentitiesSqlList;
      Item getActionItems = inno.newItem("FMEA Action", "get");
      // The identity list is passed as the value of an 'in' condition on owned_by_id.
      getActionItems.setProperty("owned_by_id", allIdentitiesCsString);
      getActionItems.setPropertyCondition("owned_by_id", "in");
      getActionItems.setAttribute("select", "id, owned_by_id, locked_by_id, keyed_name, state, created_on, milestone_due_date, milestone_comment, milestone_name, milestone_actual_date");
      // "Both" uses an 'in' condition over the two quoted states. Any other mode is a plain
      // equality on state.
      if (string.Equals(inBasketViewMode, "Both", StringComparison.Ordinal))
      {
        getActionItems.setProperty("state", "'Pending', 'Active'");
        getActionItems.setPropertyAttribute("state", "condition", "in");
      }
      else
      {
        getActionItems.setProperty("state", inBasketViewMode);
      }

      getActionItems = getActionItems.apply();

      // An empty-result error counts as zero rows, not as a failure. Only other errors set the
      // message and return no rows.
      if (getActionItems.isError() && !getActionItems.isEmpty())
      {
        Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, getActionItems.getErrorString());
        return string.Empty;
      }

      StringBuilder actionsBuilder = new StringBuilder();
      // Id, type and part_number are reset for each action below. img is reassigned before each
      // use.
      string img = string.Empty;
      string src = string.Empty;
      string Id = string.Empty;
      string type = string.Empty;
      string part_number = string.Empty;

      int cnt = getActionItems.getItemCount();
      for (int i = 0; i < cnt; i++)
      {
        Item actionItem = getActionItems.getItemByIndex(i);
        Id = string.Empty;
        type = string.Empty;
        part_number = string.Empty;
        // Only actions without an actual milestone date are listed. getProperty returns null when
        // the property is absent from the result.
        if (actionItem.getProperty("milestone_actual_date") == null)
        {
          InnovatorDatabase innoDb = _db.InnDatabase;
          string dfmea_table = innoDb.GetTableName("DFMEA");
          // Joins from DFMEA through its item, function, characteristic, failure mode, cause and
          // control relationships down to the FMEA_Control_FMEA_Action row whose related_id is the
          // action id. Only the first returned row is used.
          string query = "SELECT " + dfmea_table + ".[ID], " + dfmea_table + ".[KEYED_NAME], " + dfmea_table + ".[PART], " + dfmea_table + ".[PART_FAMILY] FROM " + dfmea_table + ", " + innoDb.GetTableName("DFMEA_DFMEA_Item") + ", " + innoDb.GetTableName("DFMEA_Item_DFMEA_Function") + ", " + innoDb.GetTableName("DFMEA_Function_Characteristic") + ", " + innoDb.GetTableName("Char_FMEA_Failure_Mode") + ", " + innoDb.GetTableName("FMEA_Failure_Mode_FMEA_Cause") + ", " + innoDb.GetTableName("FMEA_Cause_FMEA_Control") + ", " + innoDb.GetTableName("FMEA_Control_FMEA_Action") +
            "  WHERE " + innoDb.GetTableName("DFMEA") + ".[ID]                               =   " + innoDb.GetTableName("DFMEA_DFMEA_Item") + ".[SOURCE_ID] AND " + innoDb.GetTableName("DFMEA_DFMEA_Item") + ".[RELATED_ID]            =   " + innoDb.GetTableName("DFMEA_Item_DFMEA_Function") + ".[SOURCE_ID] AND " + innoDb.GetTableName("DFMEA_Item_DFMEA_Function") + ".[RELATED_ID]   =   " + innoDb.GetTableName("DFMEA_Function_Characteristic") + ".[SOURCE_ID] AND " + innoDb.GetTableName("DFMEA_Function_Characteristic") + ".[ID]       =   " + innoDb.GetTableName("Char_FMEA_Failure_Mode") + ".[SOURCE_ID] AND " + innoDb.GetTableName("Char_FMEA_Failure_Mode") + ".[RELATED_ID]      =   " +
            innoDb.GetTableName("FMEA_Failure_Mode_FMEA_Cause") + ".[SOURCE_ID] AND " + innoDb.GetTableName("FMEA_Failure_Mode_FMEA_Cause") + ".[RELATED_ID]=   " + innoDb.GetTableName("FMEA_Cause_FMEA_Control") + ".[SOURCE_ID] AND " + innoDb.GetTableName("FMEA_Cause_FMEA_Control") + ".[RELATED_ID]     =   " + innoDb.GetTableName("FMEA_Control_FMEA_Action") + ".[SOURCE_ID] AND " + innoDb.GetTableName("FMEA_Control_FMEA_Action") + ".[RELATED_ID]    =   @id";

          InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
          parameters.Add("@id", InnovatorDataType.item_, actionItem.getID());
          IInnovatorDataSet ids = db.ExecuteSelectCommand(query, parameters);
          if (!ids.Eof)
          {
            src = ids.GetValue<string>("keyed_name");
            Id = ids.GetValue<string>("id");
            type = "DFMEA";
            // The part id is preferred over part_family when both are set.
            if (!ids.IsNull("part"))
            {
              part_number = ids.GetValue<string>("part");
            }
            else if (!ids.IsNull("part_family"))
            {
              part_number = ids.GetValue<string>("part_family");
            }
          }
          else
          {
            string processplanner_table = innoDb.GetTableName("Process_Planner");
            // Fallback chain from a Process Planner through its manufacturing process plan,
            // operations, characteristics, failure modes, causes and controls to the action. The
            // sqlNull() function substitutes the planner id when fmea_doc_original is null, so
            // such actions match any planner on the chain.
            query = "SELECT " + processplanner_table + ".[ID], " + processplanner_table + ".[KEYED_NAME], " + processplanner_table +
              ".[PART], " + processplanner_table + ".[PART_FAMILY] FROM " + processplanner_table + ", " + innoDb.GetTableName("Process_Planner_MPP") + ", " +
              innoDb.GetTableName("MProcess_Planner") + ", " + innoDb.GetTableName("MProcess_Planner_Operation") + ", " + innoDb.GetTableName("Operation") + ", " +
              innoDb.GetTableName("Operation_Characteristic") + ", " + innoDb.GetTableName("Operation_Char_Failure_Mode") + ", " +
              innoDb.GetTableName("FMEA_Failure_Mode_FMEA_Cause") + ", " + innoDb.GetTableName("FMEA_Cause_FMEA_Control") + ", " +
              innoDb.GetTableName("FMEA_Control_FMEA_Action") + ", " + innoDb.GetTableName("FMEA_Action") +
              " WHERE " + innoDb.GetTableName("Process_Planner") + ".[ID]                     =" + innoDb.GetTableName("Process_Planner_MPP") +
              ".[SOURCE_ID] AND " + innoDb.GetTableName("Process_Planner_MPP") + ".[RELATED_ID]         =" + innoDb.GetTableName("MProcess_Planner") +
              ".[ID] AND " + innoDb.GetTableName("MProcess_Planner") + ".[ID]                    =" + innoDb.GetTableName("MProcess_Planner_Operation") +
              ".[SOURCE_ID] AND " + innoDb.GetTableName("MProcess_Planner_Operation") + ".[RELATED_ID]  =" + innoDb.GetTableName("Operation") +
              ".[ID] AND " + innoDb.GetTableName("Operation") + ".[ID]                           =" + innoDb.GetTableName("Operation_Characteristic") +
              ".[SOURCE_ID] AND " + innoDb.GetTableName("Operation_Characteristic") + ".[ID]            =" + innoDb.GetTableName("Operation_Char_Failure_Mode") +
              ".[SOURCE_ID] AND " + innoDb.GetTableName("Operation_Char_Failure_Mode") + ".[RELATED_ID] =" + innoDb.GetTableName("FMEA_Failure_Mode_FMEA_Cause") +
              ".[SOURCE_ID] AND " + innoDb.GetTableName("FMEA_Failure_Mode_FMEA_Cause") + ".[RELATED_ID]=" + innoDb.GetTableName("FMEA_Cause_FMEA_Control") +
              ".[SOURCE_ID] AND " + innoDb.GetTableName("FMEA_Cause_FMEA_Control") + ".[RELATED_ID]     =" + innoDb.GetTableName("FMEA_Control_FMEA_Action") +
              ".[SOURCE_ID] AND " + innoDb.GetTableName("FMEA_Control_FMEA_Action") + ".[RELATED_ID]    =" + innoDb.GetTableName("FMEA_Action") + ".[ID] AND " + innoDb.GetTableName("FMEA_Action") + ".[ID]                         =   @id AND " + innoDb.sqlNull() + "(" + innoDb.GetTableName("FMEA_Action") + ".[fmea_doc_original], " + processplanner_table + ".[ID]) = " + processplanner_table + ".[ID]";
            // The collection is cleared and @id is added again so the second query sees exactly
            // one parameter.
            parameters.Clear();
            parameters.Add("@id", InnovatorDataType.item_, actionItem.getID());
            ids = db.ExecuteSelectCommand(query, parameters);
            if (!ids.Eof)
            {
              src = ids.GetValue<string>("keyed_name");
              Id = ids.GetValue<string>("id");
              type = "Process Planner";
              if (!ids.IsNull("part"))
              {
                part_number = ids.GetValue<string>("part");
              }
              else if (!ids.IsNull("part_family"))
              {
                part_number = ids.GetValue<string>("part_family");
              }
            }
          }

          // part_number holds an item id at this point. It is looked up as a Part first and then
          // as a Part Family. When either is found, the id is replaced by that item's item_number;
          // otherwise the raw id is kept.
          if (part_number.Length > 0)
          {
            Item partItem = inno.newItem("Part", "get");
            partItem.setProperty("id", part_number);
            partItem.setAttribute("select", "item_number");
            partItem = partItem.apply();
            if (partItem.isEmpty())
            {
              partItem = inno.newItem("Part Family", "get");
              partItem.setProperty("id", part_number);
              partItem.setAttribute("select", "item_number");
              partItem = partItem.apply();
            }

            if (!partItem.isEmpty())
            {
              part_number = partItem.getProperty("item_number");
            }
          }

          // A row is written only when either query found a source, which always sets both Id and
          // type.
          if (!string.IsNullOrEmpty(Id) || !string.IsNullOrEmpty(type))
          {
            var lockedBy = actionItem.getProperty("locked_by_id");
            img = string.IsNullOrEmpty(lockedBy) ? string.Empty : lockedBy == _logonUserInfo.ArasUserId ? GetFullPath("LockedByMe.svg", "../images") : GetFullPath("LockedByOthers.svg", "../images");
            actionsBuilder.Append("<tr id='" + actionItem.getID() + "'>");
            actionsBuilder.Append("<td><![CDATA[<img align='center' src='" + img + "' />]]></td>");
            actionsBuilder.AppendFormat(CultureInfo.InvariantCulture, "<td><![CDATA[<img align='center' src='{0}' />]]></td>", GetFullPath("InBasketAction.svg", "../images"));
            actionsBuilder.Append("<td><![CDATA[" + src + "]]></td>");
            // The Activity column shows the action's keyed_name, or nothing when the keyed_name is
            // just the item id.
            actionsBuilder.Append("<td><![CDATA[" + checkKeyedName(actionItem.getProperty("keyed_name"), actionItem.getProperty("id")) + "]]></td>");
            actionsBuilder.Append("<td><![CDATA[" + actionItem.getProperty("state") + "]]></td>");
            actionsBuilder.Append("<td><![CDATA[" + actionItem.getProperty("created_on") + "]]></td>");
            actionsBuilder.Append("<td><![CDATA[" + actionItem.getProperty("milestone_due_date") + "]]></td>");
            // Action rows have no instructions, so this cell is always empty.
            actionsBuilder.Append("<td><![CDATA[]]></td>");
            // The Assigned To column shows the cached keyed name of the owning identity, or blank
            // when it is not found.
            var identityInfo = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, actionItem.getProperty("owned_by_id"), true);
            actionsBuilder.Append("<td><![CDATA[" + (identityInfo != null ? identityInfo.KeyedName : string.Empty) + "]]></td>");
            actionsBuilder.Append("<userdata key=\"actionSourceName\"   value=\"" + src + "\" />");
            actionsBuilder.Append("<userdata key=\"actionSourceType\"   value=\"" + type + "\" />");
            actionsBuilder.Append("<userdata key=\"actionSourceID\"     value=\"" + Id + "\" />");
            actionsBuilder.Append("<userdata key=\"assignmentType\"     value=\"action\" />");
            // Comment, name and part number are XML-escaped because they are written inside
            // attribute values.
            actionsBuilder.Append("<userdata key=\"itemComments\"       value=\"" + actionItem.getProperty("milestone_comment").EscapeXml() + "\" />");
            actionsBuilder.Append("<userdata key=\"itemName\"           value=\"" + actionItem.getProperty("milestone_name").EscapeXml() + "\" />");
            actionsBuilder.Append("<userdata key=\"lockedBy\"           value=\"" + lockedBy + "\" />");
            actionsBuilder.Append("<userdata key=\"attachedID\"         value=\"" + actionItem.getID() + "\" />");
            actionsBuilder.Append("<userdata key=\"part_number\"        value=\"" + part_number.EscapeXml() + "\" />");
            actionsBuilder.Append("<userdata key=\"due_date\"           value=\"" + actionItem.getProperty("milestone_due_date") + "\" />");
            actionsBuilder.Append("</tr>");
          }
        }
      }
      return actionsBuilder.ToString();
    }

    /// <summary>
    /// Returns an empty string when keyed_name is exactly the item's id, as happens for an item
    /// with no meaningful name. The 32-character length check is a quick filter before the full
    /// comparison. Any other keyed_name is returned unchanged.
    /// </summary>
    private static string checkKeyedName(string keyed_name, string id)
    {
      if (keyed_name.Length == 32)
      {
        if (string.Equals(keyed_name, id, StringComparison.Ordinal))
        {
          return string.Empty;
        }
      }

      return keyed_name;
    }

    /// <summary>
    /// Has the workflow service write the assigned Activity items into outDom itself, then turns
    /// each one into a grid row. On a fault it returns an empty string, and the caller inspects
    /// outDom for that fault.
    /// </summary>
    private string GetAssignedWorkflowActivities(XmlDocument inDom, XmlDocument outDom)
    {
      _workflow.GetAssignedActivities(inDom, outDom, true);
      if (Soap.HasAnyFault(outDom))
      {
        return string.Empty;
      }

      StringBuilder nodesString = new StringBuilder();
      XmlNodeList activityNodes = outDom.SelectNodes("//Result/Item[@type='Activity']");
      int listLength = activityNodes.Count;
      for (int i = 0; i < listLength; i++)
      {
        XmlElement activityNode = (XmlElement)activityNodes.Item(i);
        XmlNode stateNode = activityNode.SelectSingleNode("state");
        XmlNode id = activityNode.SelectSingleNode("id");
        XmlNode assignmentId = activityNode.SelectSingleNode("assignmentID");
        XmlNode assignee = activityNode.SelectSingleNode("assignee");
        // The lock owner is read from the locked_by_id attribute of the assignmentID child, not
        // from the activity item.
        XmlNode lockedByIdNode = activityNode.SelectSingleNode("assignmentID/@locked_by_id");
        // The label is used unless it is marked with a non-zero is_null. Otherwise the activity's
        // name is shown.
        XmlNode label = activityNode.SelectSingleNode("label[not(@is_null) or @is_null='0']");
        if (label == null)
        {
          label = activityNode.SelectSingleNode("name");
        }

        XmlNode message = activityNode.SelectSingleNode("message");
        XmlNode active_date = activityNode.SelectSingleNode("active_date");

        // Every activity is expected to carry its expanded Workflow Process. Its name, attached
        // item fields and id attribute are read from that node further down.
        XmlNode processNode = activityNode.SelectSingleNode("WorkflowProcess/Item[@type='Workflow Process']");
        XmlNode workflowName = processNode.SelectSingleNode("name");
        string img = string.Empty;
        string lockType;
        if (string.IsNullOrEmpty(lockedByIdNode.InnerText))
        {
          lockType = "0";
          img = string.Empty;
        }
        else if (lockedByIdNode.InnerText == _logonUserInfo.ArasUserId)
        {
          lockType = "1";
          img = GetFullPath("LockedByMe.svg", "../images");
        }
        else
        {
          lockType = "2";
          img = GetFullPath("LockedByOthers.svg", "../images");
        }

        // The row id combines the activity id and the assignment id as "<activity id>:<assignment
        // id>", so two assignments of one activity get distinct rows.
        nodesString.Append("<tr id='" + id.InnerText + ":" + assignmentId.InnerText + "'>");
        nodesString.Append("<td><![CDATA[<img align='center' src='" + img + "' />]]></td>");
        nodesString.AppendFormat(CultureInfo.InvariantCulture, "<td><![CDATA[<img align='center' src='{0}' />]]></td>", GetFullPath("InBasketWorkflow.svg", "../images"));
        nodesString.Append("<td><![CDATA[" + workflowName.InnerText + "]]></td>");
        // InnerXml is used here rather than InnerText, so any markup inside the label is copied
        // into the CDATA as it is.
        nodesString.Append("<td><![CDATA[" + label.InnerXml + "]]></td>");
        nodesString.Append("<td><![CDATA[" + stateNode.InnerText + "]]></td>");
        nodesString.Append("<td><![CDATA[");
        // A missing active_date shows "n/a" in the Start Date column. The End Date column is
        // always empty for workflow rows.
        if (active_date == null)
        {
          nodesString.Append("n/a");
        }
        else
        {
          nodesString.Append(active_date.InnerText);
        }

        nodesString.Append("]]></td>");
        nodesString.Append("<td><![CDATA[]]></td>");
        nodesString.Append("<td><![CDATA[");
        if (message == null)
        {
          nodesString.Append(string.Empty);
        }
        else
        {
          nodesString.Append(message.InnerText);
        }

        nodesString.Append("]]></td>");
        nodesString.Append("<td><![CDATA[");
        if (assignee == null)
        {
          nodesString.Append(string.Empty);
        }
        else
        {
          nodesString.Append(assignee.InnerText);
        }

        nodesString.Append("]]></td>");
        nodesString.Append("<userdata key=\"assignmentType\"     value=\"workflow\" />");
        nodesString.Append("<userdata key=\"assignmentID\"       value=\"" + assignmentId.InnerText + "\" />");
        nodesString.Append("<userdata key=\"lockType\"           value=\"" + lockType + "\" />");
        // can_refuse and can_delegate are passed through verbatim, together with the attached item
        // and process ids, for the client's refuse, delegate and open actions.
        nodesString.Append("<userdata key=\"can_refuse\"         value=\"" + activityNode.SelectSingleNode("can_refuse").InnerText + "\" />");
        nodesString.Append("<userdata key=\"can_delegate\"       value=\"" + activityNode.SelectSingleNode("can_delegate").InnerText + "\" />");
        nodesString.Append("<userdata key=\"attachedId\"         value=\"" + processNode.SelectSingleNode("attached_id").InnerText + "\" />");
        nodesString.Append("<userdata key=\"attachedTypeId\"     value=\"" + processNode.SelectSingleNode("attached_type_id").InnerText + "\" />");
        nodesString.Append("<userdata key=\"attachedType\"       value=\"" + processNode.SelectSingleNode("attached_type_name").InnerText + "\" />");
        nodesString.Append("<userdata key=\"workflowProcessId\"  value=\"" + processNode.Attributes.GetNamedItem("id").InnerText + "\" />");
        nodesString.Append("</tr>");
      }

      return nodesString.ToString();
    }

    /// <summary>
    /// Joins folder and file name with '/'. For example, ("LockedByMe.svg", "../images") gives
    /// "../images/LockedByMe.svg".
    /// </summary>
    private static string GetFullPath(string imagePath, string imageFolder)
    {
      return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", imageFolder, imagePath);
    }
  }
}
