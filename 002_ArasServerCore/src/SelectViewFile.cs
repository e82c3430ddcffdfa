/*
 * Chooses the view file for the item named in the request and writes that file item as the whole
 * response. It reloads the item with the request's select list and reads the World identity's SSVC
 * preference. It then tries two sources in an order set by that preference: the native file with
 * an SCS representation, and an hwf-extension file named by a request-supplied property. When the
 * SCS route finds nothing but an hwf file exists, it also queues a prc-to-SCS conversion task
 * unless an unfinished one already exists. If neither source yields a file, outDom is left
 * untouched.
 */
#nullable enable

using System.Globalization;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.FileRepresentations;
using Aras.Server.SSVC;

namespace Aras.Server.Core
{
  internal class SelectViewFile : IInternalMethod
  {
    private readonly Innovator _innovator;
    private readonly ICachePreference _cachePreference;
    private readonly IFileRepresentation _fileRepresentation;
    private readonly IErrorLookup _errorLookup;
    private readonly ISSVCManager _ssvcManager;

    public SelectViewFile(
      ICachePreference cachePreference,
      IFileRepresentation fileRepresentation,
      IErrorLookup errorLookup,
      IServerConnection serverConnection,
      ISSVCManager ssvcManager)
    {
      // Every query in this class goes through this Innovator, built over the injected connection.
      _innovator = new Innovator(serverConnection);
      _cachePreference = cachePreference;
      _fileRepresentation = fileRepresentation;
      _errorLookup = errorLookup;

      _ssvcManager = ssvcManager;
    }

    void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object? eventData)
    {
      _ssvcManager.EnsureConsumeLicense();

      // The request item supplies the id, the type and the select attribute, plus the
      // hwf_file_property_name and prc_file_property_name values that name which item properties
      // hold the file ids.
      var queryItem = _innovator.getItemInDom(inDom);

      // Throws ItemNotFoundException if the request has no id or the reload fails.
      var item = GetItem(queryItem);

      var useLegacyFiles = GetUseLegacy3DViewFiles();

      Item? viewFile;

      // This algorithm query NativeFile - SCS Representation by default.
      // This algorithm query hwf file first if use_legacy_viewer_files is true.
      string hwfFilePropertyName = queryItem.getProperty("hwf_file_property_name");
      // Legacy mode tries hwf first and falls back to SCS; this branch never schedules a
      // conversion.
      if (useLegacyFiles)
      {
        viewFile = GetHwfFile(item, hwfFilePropertyName);
        viewFile ??= GetNativeFileWithScsRepresentation(item);
      }
      else
      {
        viewFile = GetNativeFileWithScsRepresentation(item);
        // With no SCS representation, the hwf file becomes the answer. Only when an hwf file is
        // found is the prc file looked up and a conversion queued, so that a later call can find
        // an SCS representation.
        if (viewFile == null)
        {
          viewFile = GetHwfFile(item, hwfFilePropertyName);
          if (viewFile != null)
          {
            string prcFilePropertyName = queryItem.getProperty("prc_file_property_name");
            Item? prcFile = GetPrcFile(item, prcFilePropertyName);
            if (prcFile != null)
            {
              ScheduleScsConversion(prcFile);
            }
          }
        }
      }

      if (viewFile != null)
      {
        // The response is replaced by the chosen file item rather than merged with earlier
        // content.
        outDom.RemoveAll();
        BaseXml.ImportNode(viewFile.node, outDom, outDom);
      }
    }

    private string GetItemId(Item item)
    {
      string id = item.getID();
      // Covers both a missing and an empty id; the error details come from the query item's root
      // element.
      if (string.IsNullOrEmpty(id))
      {
        throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(item.dom.DocumentElement));
      }

      return id;
    }

    private Item GetItem(Item queryItem)
    {
      string id = GetItemId(queryItem);
      string type = queryItem.getType();

      var item = _innovator.newItem(type, "get");
      item.setID(id);
      // The request's select attribute is copied onto the reload, so it decides which properties
      // come back for the file-id lookups below.
      item.setAttribute("select", queryItem.node.GetAttribute("select"));
      item = item.apply();

      // Any error, including no match, is reported as ItemNotFound by type and id.
      if (item.isError())
      {
        throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(type, CriteriaType.Id, id));
      }

      return item;
    }

    private bool GetUseLegacy3DViewFiles()
    {
      // The preference is read for the World identity, not the calling user; a missing record
      // throws ItemNotFound with a null id.
      var preferences = _cachePreference.GetSsvcPreferenceByIdentity(SysIdentities.World);

      if (preferences == null)
      {
        throw ItemNotFoundException.Create(
          _errorLookup, new FailedItemDetails("SSVC_Preferences", CriteriaType.Id, null));
      }

      return preferences.UseLegacy3dViewFiles;
    }

    private Item GetHwfFile(Item item, string propertyName)
    {
      return GetFileFromItem(item, propertyName, "hwf");
    }

    private Item GetPrcFile(Item item, string propertyName)
    {
      return GetFileFromItem(item, propertyName, "prc");
    }

    private Item GetNativeFileWithScsRepresentation(Item item)
    {
      string? nativeFileId = item.getProperty("native_file");
      if (string.IsNullOrEmpty(nativeFileId))
      {
        // An item with no native_file returns null without issuing a query.
        return null;
      }

      var fileRequest = FileRepresentationUtils.CreateFileRequest(_innovator, nativeFileId);
      var options = new FileRepresentationRequestOptions();
      // The options ask for a representation whose type name is SCS Representation and whose file
      // kind is scs; the resulting request is attached as a relationship of the File query.
      options.RepresentationTypeProperties.Add(
        "name", "SCS Representation");
      options.RepresentationFileProperties.Add("kind", "scs");
      var represFileRequest = _fileRepresentation.GetFileRepresentationRequest(options);
      fileRequest.addRelationship(represFileRequest);

      fileRequest = fileRequest.apply();
      // isEmpty is tested before isError, so a no-match result returns null instead of throwing;
      // any other error becomes an InnovatorServerException. The other queries below use the same
      // order.
      if (fileRequest.isEmpty())
      {
        return null;
      }

      if (fileRequest.isError())
      {
        throw new InnovatorServerException(fileRequest.dom);
      }

      // Only this route sets file_selector_has_frep to "1", so the response shows whether the file
      // came through a representation; hwf results never carry it.
      fileRequest.setAttribute("file_selector_has_frep", "1");

      return fileRequest;
    }

    private void ScheduleScsConversion(Item prcFile)
    {
      var conversionRule = GetConversionRule();
      if (conversionRule == null)
      {
        // If no rule has this exact name, scheduling is skipped silently.
        return;
      }

      var ruleId = conversionRule.getID();
      var fileId = prcFile.getID();
      var fileType = prcFile.getProperty("file_type");

      // Creating a task only when no unfinished task exists for the same rule, file and file type
      // prevents duplicates on repeated views.
      bool isConversionTaskExist = IsConversionTaskExist(ruleId, fileId, fileType);
      if (!isConversionTaskExist)
      {
        CreateConversionTask(ruleId, fileId, fileType);
      }
    }

    private Item? GetConversionRule()
    {
      var ruleItem = _innovator.newItem("ConversionRule", "get");
      ruleItem.setProperty("name", "Aras 3D PRC to SCS Conversion");
      ruleItem = ruleItem.apply();

      if (ruleItem.isEmpty())
      {
        return null;
      }

      if (ruleItem.isError())
      {
        throw new InnovatorServerException(ruleItem.dom);
      }

      return ruleItem;
    }

    private bool IsConversionTaskExist(string ruleId, string fileId, string fileType)
    {
      // Search for any non "Completed" conversion tasks for a filtered ConversionRule, FileType, and AffectedItem
      var conversionTaskQuery = _innovator.newItem("ConversionTask", "get");
      // Only existence matters, so only id is selected.
      conversionTaskQuery.setProperty("select", "id");
      conversionTaskQuery.setProperty("rule_id", ruleId);
      conversionTaskQuery.setProperty("file_id", fileId);
      conversionTaskQuery.setProperty("file_type", fileType);

      // All tasks except completed tasks
      var statuses = string.Format(
          CultureInfo.InvariantCulture,
          "'{0}','{1}','{2}'",
          "NotStarted",
          "InProgress",
          "Failed");

      conversionTaskQuery.setProperty("status", statuses);
      conversionTaskQuery.setPropertyAttribute("status", "condition", "in");

      conversionTaskQuery = conversionTaskQuery.apply();

      if (conversionTaskQuery.isEmpty())
      {
        return false;
      }

      if (conversionTaskQuery.isError())
      {
        throw new InnovatorServerException(conversionTaskQuery.dom);
      }

      // Any match at all counts as an existing task.
      return true;
    }

    private void CreateConversionTask(string ruleId, string fileId, string fileType)
    {
      // The server-side CreateConversionTask action is applied instead of a plain add; the
      // returned item is checked only for errors and then discarded.
      var newTask = _innovator.newItem("ConversionTask", "CreateConversionTask");
      newTask.setProperty("rule_id", ruleId);
      newTask.setProperty("file_id", fileId);
      newTask.setProperty("file_type", fileType);
      newTask = newTask.apply();

      if (newTask.isError())
      {
        throw new InnovatorServerException(newTask.dom);
      }
    }

    private Item GetFileFromItem(Item item, string propertyName, string extension)
    {
      string fileId = item.getProperty(propertyName);
      if (string.IsNullOrEmpty(fileId))
      {
        return null;
      }

      var fileRequest = FileRepresentationUtils.CreateFileRequest(_innovator, fileId);
      // The file's type must have this extension. For example, if the property points to a prc
      // file while "hwf" is requested, the query is empty and the method returns null.
      fileRequest.getPropertyItem("file_type").setProperty("extension", extension);
      fileRequest = fileRequest.apply();

      if (fileRequest.isEmpty())
      {
        return null;
      }

      if (fileRequest.isError())
      {
        throw new InnovatorServerException(fileRequest.dom);
      }

      return fileRequest;
    }
  }
}
