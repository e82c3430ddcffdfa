using System;
using Aras.Net;
using System.Web;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  public class BaseHttpHandler : System.Web.UI.Page
  {
    #region Protected Fields
    protected CallContext CCO;
    #endregion


    #region Private Fields
    private XmlDocument _responseDom;
    #endregion

    internal ICallContextInternal CallContextInternal
    {
        get;
        private set;
    }


    #region Private Methods
    private readonly string soap_action;
    private void innovatorserver_emit_response()
    {
      CallContextInternal.ContextII.WriteTrace("Enter", "emit_response");
      // A missing document or root element is only traced and nothing is written to the response.
      if (_responseDom == null)
      {
        CallContextInternal.ContextII.WriteTrace("emit_response", "NULL responseDom");
      }
      else if (_responseDom.DocumentElement == null)
      {
        CallContextInternal.ContextII.WriteTrace("emit_response", "NULL responseDom.DocumentElement");
      }
      else
      {
        if (Soap.HasNonZeroFault(_responseDom))
        {
          CallContextInternal.ContextII.WriteTrace("fault_details", Soap.GetHumanReadableFaultMessage(_responseDom));
        }
        XMLResponse xMLResponse = new XMLResponse(_responseDom, CallContextInternal.ContextII, CallContextInternal.Logger);
        xMLResponse.EmitResponse(new HttpContextWrapper(Context));
      }
      CallContextInternal.ContextII.WriteTrace("Exit", "emit_response");
    }

    /// <param name="sender">The source of the event.</param>
    /// <param name="e">
    /// An <see cref="T:System.EventArgs"/> that contains the event data.
    /// </param>
    private void Page_OnInit(object sender, EventArgs e)
    {
      // Created during Init so that the error handler and unload always have a context and a
      // response document to use.
      CallContextInternal = new CallContextInternal(Context);
      CCO = new CallContext(CallContextInternal);
      _responseDom = BaseXml.CreateNewXMLDocument();
    }

    /// <param name="sender">The source of the event.</param>
    /// <param name="e">
    /// An <see cref="T:System.EventArgs"/> that contains the event data.
    /// </param>
    private void Page_OnError(object sender, EventArgs e)
    {
      try
      {
        // Rethrowing the stored error lets the catch clauses pick the fault format by exception
        // type.
        throw Context.Error;
      }
      catch (InnovatorServerException ex)
      {
        ex.ToSoapFault(_responseDom);
        innovatorserver_emit_response();
      }
      catch (System.Threading.ThreadAbortException ex)
      {
        CallContextInternal.ContextII.WriteTrace("Exception", ex.Message);
        // A thread abort is rethrown after tracing so that Response.End and redirects still end
        // the request.
        throw;
      }
      catch (Exception ex)
      {
        CallContextInternal.ContextII.WriteTrace("Exception", ex.Message);
        Soap.SetErrorMessage(_responseDom, ex, "initialization " + soap_action);
        innovatorserver_emit_response();
      }
      finally
      {
        // The error is always cleared, so ASP.NET does not also show its own error page after the
        // SOAP fault.
        Context.ClearError();
      }
    }

    /// <param name="sender">The source of the event.</param>
    /// <param name="e">
    /// An <see cref="T:System.EventArgs"/> that contains the event data.
    /// </param>
    private void Page_OnLoad(object sender, EventArgs e)
    {
    }

    /// <param name="sender">The source of the event.</param>
    /// <param name="e">
    /// An <see cref="T:System.EventArgs"/> that contains the event data.
    /// </param>
    private void Page_OnUnload(object sender, EventArgs e)
    {
      // Both are null-checked because Init may not have run when the page fails early.
      CallContextInternal?.Dispose();
      CCO?.Dispose();
    }

    #endregion


    #region Constructors
    public BaseHttpHandler()
    {
      Unload += Page_OnUnload;
      Load += Page_OnLoad;
      Error += Page_OnError;
      Init += Page_OnInit;
    }
    #endregion
  }
}
