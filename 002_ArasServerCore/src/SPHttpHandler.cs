/*
 * On each request, initializes a call context, the database, permissions for the session user and
 * internationalization. After that, it can read the stored SP user, password and domain for a
 * document type named by a request header, once the caller passes a get-permission check on the
 * matching SPDocumentLibraryDefinition item.
 */
using System;
using System.Net;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  public class SPHttpHandler : IHttpHandler, IDisposable
  {
    /// <summary>
    /// Replaced on each ProcessRequest and disposed by Dispose; GetDedicatedUserCredentials reads
    /// it, so ProcessRequest has to run first.
    /// </summary>
    private ICallContextInternal CCO;

    /// <summary>
    /// Not reusable, because CCO holds the context of a single request and is set on each
    /// ProcessRequest.
    /// </summary>
    public bool IsReusable
    {
      get { return false; }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing && CCO != null)
        CCO.Dispose();
    }

    public void ProcessRequest(HttpContext context)
    {
      // Disposes the previous request's context before creating the new one.
      if (CCO != null)
        CCO.Dispose();
      CCO = new CallContextInternal(context);
      CCO.DB.InitDataBase();
      HttpSessionState session = HttpContext.Current != null ? HttpContext.Current.Session : null;
      // Falls back to the literal userId when there is no session or the session has no arasUSERID
      // value.
      string user = (session == null ? "userId" : session["arasUSERID"] ?? "userId").ToString();
      Aras.Server.Security.Permissions.Initialize(CCO.SessionII, CCO.DB.InnDatabase, CCO.CacheIdentity, user);
      I18nSessionContext.Init(CCO.ContextII, CCO.CacheI18NHelper, CCO.CacheInnovatorVariables, CCO.InnovatorVariables);
    }

    public ICredentials GetDedicatedUserCredentials()
    {
      string docTypeName = CCO.ContextII.Request.Headers["SP-DocTypeName"];
      if (string.IsNullOrEmpty(docTypeName))
        throw new ArgumentException("SP-DocTypeName");

      // Permission is checked through an item get on the definition before the table is read
      // directly by SQL.
      if (!CheckPermissions(docTypeName))
        throw new Exception("User does not have permissions to get SPDocumentLibraryDefinition item.");

      // The table name comes from the database layer and the doc type name is bound as the
      // typeNameParam parameter rather than placed in the SQL text.
      string query = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SELECT [SP_USER], [SP_PASSWORD], [SP_DOMAIN] FROM {0} WHERE [DOC_TYPE_NAME]=@typeNameParam", CCO.DB.InnDatabase.GetTableName("SPDocumentLibraryDefinition"));
      InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
      parameters.Add("typeNameParam", InnovatorDataType.string_, docTypeName);
      IInnovatorDataSet docTypes = CCO.DB.InnDatabase.ExecuteSelectCommand(query, parameters);
      // Any row count other than exactly one throws, whether zero rows or several.
      if (docTypes.RowsNumber != 1)
        throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "DataType has more than one definitions with the same name");

      docTypes.MoveFirst();
      return new NetworkCredential()
      {
        UserName = docTypes.GetValue<string>("sp_user"),
        Password = docTypes.GetValue<string>("sp_password"),
        Domain   = docTypes.GetValue<string>("sp_domain")
      };
    }

    private bool CheckPermissions(string docTypeName)
    {
      XmlDocument docRequest = BaseXml.CreateNewXMLDocument();
      XmlDocument docResponse = BaseXml.CreateNewXMLDocument();

      // Builds a get request for SPDocumentLibraryDefinition, filtered by doc_type_name in the
      // next step.
      Aras.Net.XmlHelper.LoadXml(docRequest, "<Item type='SPDocumentLibraryDefinition' action='get' />");
      XmlItem.SetItemProperty(docRequest.DocumentElement, "doc_type_name", docTypeName);
      CCO.GetItem.GetItem(docRequest, docResponse);
      if (Soap.HasAnyFault(docResponse))
        throw new InnovatorServerException(docResponse);
      // The returned item's id and typeId feed the CanGet permission check below.
      XmlElement item = Soap.GetNotNullResponseItem(docResponse, CCO.ErrorLookup);
      string itemId = item.GetAttribute("id");
      string typeId = item.GetAttribute("typeId");
      ItemTypeInfo typeInfo = CCO.CacheItemType.GetItemType(CriteriaType.Id, typeId);
      // Checks CanGet for that single item id; the method returns true only after this call
      // completes.
      CCO.Permissions.CheckPermissions(typeInfo, new string[] { itemId }, PermissionType.CanGet);
      return true;
    }
  }
}
