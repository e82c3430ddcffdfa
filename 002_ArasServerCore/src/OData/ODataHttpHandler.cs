/*
 * Handles OData requests with session state. It builds a call context per request, passes the
 * request to an OData controller and writes the controller's response. The response is marked
 * no-cache and bypasses IIS custom error pages, so error bodies reach the client.
 */
using Aras.Core.Data;
using Aras.Server.Core.OData;
using System.Web;
using System.Web.SessionState;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.OData
{
  #region ODataHttpHandler Class
  class ODataHttpHandler : IHttpHandler, IRequiresSessionState
  {
    public void ProcessRequest(HttpContext context)
    {
      if (context == null)
      {
        return;
      }
      using (ICallContextInternal cco = new CallContextInternal(context))
      {
        ProcessRequest(cco.ContextII.Request, new HttpResponseWrapper(cco.Response), cco);
      }
    }

    internal virtual void ProcessRequest(HttpRequestBase requestBase, HttpResponseBase responseBase, ICallContextInternal cco)
    {
      responseBase.TrySkipIisCustomErrors = true;
      responseBase.CacheControl = "no-cache";

      var oDataRequestController = new ODataRequestController();
      var response =
        oDataRequestController.ProcessRequest(cco, requestBase);
      response.EmitResponse(responseBase);

    }

    /// <summary>
    /// Returns false, so a new handler instance serves each request.
    /// </summary>
    public bool IsReusable
    {
      get { return false; }
    }
  }
  #endregion
}
