/*
 * Sets up a per-request call context from an HttpContext and later reads the user, password and
 * domain credentials stored for a document type. ProcessRequest must run first. It creates the
 * call context held in CCO, initialises the database, applies permissions for the session user and
 * stores an I18nSessionContext in the request items. GetDedicatedUserCredentials takes the doc
 * type name from a request header. It runs a CanGet check on the matching definition item through
 * the item API, then reads the credential columns with a parameterised SQL select. Dispose
 * releases the call context.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;

using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Aras.Server.Core
{
    public class SPHttpHandler : IDisposable
    {

        /// <summary>
        /// Assigned by ProcessRequest and null until then, so the credential and permission methods
        /// depend on that call having run.
        /// </summary>
        private ICallContextInternal CCO;

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The call context is disposed only when it implements IDisposable; otherwise the
            // as-cast yields null and nothing happens.
            if (disposing && this.CCO != null)
            {
                (this.CCO as IDisposable)?.Dispose();
            }
        }

        #endregion Dispose

        public void ProcessRequest(HttpContext context)
        {
            // Services are resolved through the request's Autofac lifetime scope taken from
            // RequestServices.
            this.CCO = new CallContextInternal(context.RequestServices.GetRequiredService<ILifetimeScope>());
            this.CCO.DB.InitDataBase(this.CCO.ContextII);

            var innSession = this.CCO.ContextII.Session;
            // Falls back to the literal "userId" when there is no session or its arasUSERID entry
            // is missing.
            var userId = (innSession != null)
              ? innSession["arasUSERID"]?.ToString() ?? "userId"
              : "userId";

            context.RequestServices.GetRequiredService<IPermissionsProvider>().SetPermissions(this.CCO.DB.InnDatabase, userId);
            // Stored under this fixed key so later code in the same request can find the
            // localisation context in the items.
            this.CCO.ContextII.Items["I18nSessionContext$key"] =
                new I18nSessionContext(
                    this.CCO.ContextII,
                    this.CCO.CacheI18NHelper,
                    this.CCO.InnovatorVariables,
                    new CorporateTimeZoneProvider(this.CCO.InnovatorVariables));
        }

        [SuppressMessage("Microsoft.Naming", "CA2204: Literals should be spelled correctly")]
        [SuppressMessage("Microsoft.Usage", "CA2201: Do not raise reserved exception types")]
        [SuppressMessage("Microsoft.Design", "CA1024: Use properties where appropriate")]
        public ICredentials GetDedicatedUserCredentials()
        {
            string docTypeName = this.CCO.ContextII.Request.Headers["SP-DocTypeName"];
            if (string.IsNullOrEmpty(docTypeName))
            {
                throw new ArgumentException("SP-DocTypeName");
            }

            // CheckPermissions as shown only ever returns true, so a denial reaches the caller as
            // an exception raised within it rather than through this branch.
            if (!CheckPermissions(docTypeName))
            {
                throw new Exception("User does not have permissions to get SPDocumentLibraryDefinition item.");
            }

            // Only the resolved table name is formatted into the text; the doc type name is bound
            // as @typeNameParam.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT [SP_USER], [SP_PASSWORD], [SP_DOMAIN] FROM {0} WHERE [DOC_TYPE_NAME]=@typeNameParam", this.CCO.DB.InnDatabase.GetTableName("SPDocumentLibraryDefinition"));

            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("typeNameParam", InnovatorDataType.string_, docTypeName);

            var dataSet = this.CCO.DB.InnDatabase.ExecuteSelectCommand(query, parameters);

            // Any row count other than exactly one, zero included, raises this fault.
            if (dataSet.RowsNumber != 1)
            {
                throw new InnovatorServerException(Aras.Server.Core.FaultCodes.Aras_GeneralServerFault, "DataType has more than one definitions with the same name");
            }

            // Positions on the single row before reading; the columns are read by lower-case
            // names.
            dataSet.MoveFirst();

            return new NetworkCredential()
            {
                UserName = dataSet.GetValue<string>("sp_user"),
                Password = dataSet.GetValue<string>("sp_password"),
                Domain = dataSet.GetValue<string>("sp_domain")
            };
        }

        private bool CheckPermissions(string docTypeName)
        {
            var getItem = BaseXml.CreateNewXMLDocument();
            var getItemResult = BaseXml.CreateNewXMLDocument();

            // Fetches the definition by doc_type_name so the returned item's id and typeId can
            // feed the CanGet check.
            XmlHelper.LoadXml(getItem, "<Item type='SPDocumentLibraryDefinition' action='get' />");
            XmlItem.SetItemProperty(getItem.DocumentElement, "doc_type_name", docTypeName);
            this.CCO.GetItem.GetItem(getItem, getItemResult);

            // Any fault in the get result is rethrown as a server exception built from that
            // result.
            if (Soap.HasAnyFault(getItemResult))
            {
                throw new InnovatorServerException(getItemResult);
            }

            var responseItem = Soap.GetNotNullResponseItem(getItemResult, this.CCO.ErrorLookup);
            var id = responseItem.GetAttribute("id");
            var typeId = responseItem.GetAttribute("typeId");
            var itemType = this.CCO.CacheItemType.GetItemType(CriteriaType.Id, typeId);
            this.CCO.Permissions.CheckPermissions(itemType, new[] { id }, PermissionType.CanGet);

            return true;
        }
    }
}
