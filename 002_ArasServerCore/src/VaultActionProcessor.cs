/*
 * Runs a vault request through either the single-item or the AML apply path, then reports the file
 * names of the files involved. First it hands the decoded vault token header to the helper. It
 * also collects the ids of File items marked add, create or skip in the request. After an apply
 * with no fault, it reads those files' names from the File table. For each row found, it appends
 * an Item with the id, type File and filename to the response message node.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class VaultActionProcessor : IVaultActionProcessor
  {
    private readonly IApplyAml _applyAml;
    private readonly IApplyItem _applyItem;
    private readonly IInnovatorContext _contextII;
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;
    private readonly IVaultServerHelper _vaultServerHelper;
    public VaultActionProcessor(IApplyAml applyAml, IApplyItem applyItem, IInnovatorContext contextII,
      IDatabase database, IErrorLookup errorLookup, IVaultServerHelper vaultServerHelper)
    {
      _applyAml = applyAml;
      _applyItem = applyItem;
      _contextII = contextII;
      _database = database;
      _errorLookup = errorLookup;
      _vaultServerHelper = vaultServerHelper;
    }

    /// <summary>
    /// Name of the request header whose decoded value is passed to the vault helper before any
    /// apply runs.
    /// </summary>
    private const string VaultTokenHeader = "VAULTTOKEN";

    public void Process(XmlDocument inDom, XmlDocument outDom, string action)
    {
      XmlElement node = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      _vaultServerHelper.EnsureAndSaveVaultToken(_contextII.GetDecodedHeader(VaultTokenHeader));
      // The XPath begins with //, so it searches the whole document from its root and not only
      // under the request item. Nested File items are therefore included.
      XmlNodeList itemNodes = node.ParentNode.SelectNodes("//Item[@type='File' and @id and (@action = 'add' or @action = 'create' or @action = 'skip')]");
      // The ids are gathered before applying, so they reflect the request as it was sent.
      List<string> fileIds = new List<string>(itemNodes.Count);
      foreach (XmlElement itemNode in itemNodes)
      {
        fileIds.Add(itemNode.GetAttribute("id"));
      }
      // Only the exact, case-sensitive action VaultApplyItem takes the single-item path; every
      // other value goes through AML apply.
      if (string.Equals(action, "VaultApplyItem", System.StringComparison.Ordinal))
      {
        _applyItem.ApplyItem(inDom, outDom);
      }
      else
      {
        _applyAml.Apply(inDom, outDom);
      }
      // On any fault the response stays as the apply left it, with no file entries appended.
      if (Soap.HasAnyFault(outDom)) { return; }
      XmlElement messageNode = Soap.GetMessageNode(outDom);
      // The collected ids form an ID criterion whose values go into the same parameter collection
      // that the query uses.
      ItemCriteria idCriteria = new ItemCriteria(_errorLookup, "[ID]", fileIds.ToArray());
      InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection(idCriteria);
      string command = "SELECT id, filename FROM " + _database.InnDatabase.GetTableName("File") + " WHERE " + idCriteria.SqlClause;
      IInnovatorDataSet ds = _database.InnDatabase.ExecuteSelectCommand(command, parameters);
      // Ids with no File row produce no entry, and entries follow the order the query returns.
      while (!ds.Eof)
      {
        string id = (string)ds["id"];
        string fileName = (string)ds["filename"];
        XmlElement itemNode = BaseXml.AppendNewNode(messageNode, "Item");
        itemNode.SetAttribute("id", id);
        itemNode.SetAttribute("type", "File");
        XmlItem.SetItemProperty(itemNode, "filename", fileName);
        ds.MoveNext();
      }
    }
  }
}
