/*
 * Sets up the web application. At startup it builds the dependency container the runtime uses to
 * create web objects, then creates the logger and telemetry. At session start it installs the
 * error handler and may start the agent once per application. Each request is timed from begin to
 * end and reported to telemetry, and a restart header is echoed back. Errors go to the global
 * handler, a still-active user session is logged off at session end, and application end stops
 * database listeners.
 */
using Aras.Diagnostics;
using Aras.Diagnostics.Web;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.SessionState;
using Aras.Server.Agent.Proxy;
using Aras.Server.Core.DependencyInjection;
using VisualBasic = Aras.VisualBasic;

namespace Aras.Server.Core
{
    #region InnovatorGlobal Class
    /// <summary>
    /// InnovatorGlobal.
    /// </summary>
    public class InnovatorGlobal : HttpApplication
    {
        #region Fields

        /// <summary>
        /// Held statically so Application_End can dispose it; Logger and Telemetry are both created
        /// from it.
        /// </summary>
        private static ArasDiagnosticsFactory _diagnosticsFactory;

        /// <summary>
        /// Application-state flag that marks the agent as invoked, so later sessions skip starting
        /// it.
        /// </summary>
        private const string agentKey = "AgentStarted";

        /// <summary>
        /// Items key under which BeginRequest stores the stopwatch that TrackRequestOnEndRequest
        /// reads back.
        /// </summary>
        private const string RequestTrackingWatchKey = "request-tracking-watch";

        internal static Microsoft.Extensions.Logging.ILogger Logger { get; private set; }

        /// <summary>
        /// Assigned only in Session_Start, so it stays null until the first session begins.
        /// </summary>
        internal static IWebUnhandledErrorHandler ErrorHandler { get; private set; }

        internal static ITelemetry Telemetry { get; private set; }

        #endregion

        #region Public Members

        #region Event Handlers

        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        /// An <see cref="T:System.EventArgs"/> that contains the event data.
        /// </param>
        protected void Application_Start(object sender, EventArgs e)
        {
            var builder = new Autofac.ContainerBuilder();
            builder.RegisterSource(new WebFormRegistrationSource());
            builder.RegisterInnovatorDependencies();
            // Setting WebObjectActivator makes the runtime create pages, handlers and other web
            // objects through the container's service provider.
            HttpRuntime.WebObjectActivator = new AutofacServiceProvider(builder.Build());
            _diagnosticsFactory = new ArasDiagnosticsFactory();
            Logger              = _diagnosticsFactory.CreateLogger();
            Telemetry           = _diagnosticsFactory.CreateTelemetry();
        }

        /// <summary>
        /// Indicates whether the Aras Agent processor and notification services should start.
        /// We don't want it to start with the notificationserver or processors
        /// to prevent the server from hanging.
        /// </summary>
        /// <param name="cntx">HTTP Context</param>
        /// <returns>True to start services, False to not start services.</returns>
        internal static bool CanStartProcessors(HttpContext cntx)
        {
            if (cntx.Request == null)
            {
                return false;
            }
            if (cntx.Request.Url.AbsoluteUri.IndexOf("notificationserver", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return false;
            }

            return true;
        }

        protected virtual void Session_Start()
        {
            var context = new InnovatorContext(Context);
            IFileSystem fileSystem = new FileSystem();
            IServerEnvironment env = new ServerEnvironmentInternal(context, fileSystem);
            // The temp folder is resolved from the server environment and used to initialize the
            // static unhandled-error handler.
            var tempFolder = env.GetTempFolderPath();
            // Replaced on every session start with a new handler wrapping the shared Logger.
            ErrorHandler = new WebLoggedUnhandledErrorHandler(Logger);
            WebUnhandledErrorHandler.Init(tempFolder);
            // Convert.ToBoolean turns a missing flag (null) into false, so the first session whose
            // URL passes CanStartProcessors tries to start the agent.
            if (!Convert.ToBoolean(Context.Application[agentKey], CultureInfo.InvariantCulture)
                && CanStartProcessors(HttpContext.Current))
            {
                IFrameworkLicense fLicense  = new FrameworkLicense(env.ServerConfig);
                var agentServiceHelper      = new AgentService.AgentServiceHelper(env.ServerConfig, fLicense);
                agentServiceHelper.AuthKey  = "AGENT_AUTH_KEY_PLACEHOLDER";
                agentServiceHelper.InvokeAgent(agent =>
                {
                    // The flag is set inside the callback, so it becomes true only if InvokeAgent
                    // actually runs the callback.
                    Context.Application[agentKey] = true;
                    agentServiceHelper.Startup(agent);
                });
            }
        }

        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        /// An <see cref="T:System.EventArgs"/> that contains the event data.
        /// </param>
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            var requestWatch = new System.Diagnostics.Stopwatch();
            requestWatch.Start();
            // A request that never passed through BeginRequest has no stopwatch, so
            // TrackRequestOnEndRequest skips it.
            Context.Items[RequestTrackingWatchKey] = requestWatch;
        }

        /// <param name="sender">The source of the event.</param> 
        /// <param name="e">
        /// An <see cref="T:System.EventArgs"/> that contains the event data.
        /// </param>
        protected void Application_EndRequest(object sender, System.EventArgs e)
        {
            OnApplicationEndRequest(new HttpContextWrapper(Context), Logger);
        }

        internal void OnApplicationEndRequest(HttpContextWrapper httpContext, Microsoft.Extensions.Logging.ILogger logger)
        {
            try
            {
                // Both steps share one try block, so a failure in the header step also skips
                // tracking, and the exception is only logged.
                AppendRequestWasRestartedHeaderToResponseIfRequired(httpContext);
                TrackRequestOnEndRequest(httpContext);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message, Array.Empty<object>());
            }
        }

        internal virtual void TrackRequestOnEndRequest(HttpContextBase httpContext)
        {
            if (httpContext.Items[RequestTrackingWatchKey] is System.Diagnostics.Stopwatch stopWatch)
            {
                stopWatch.Stop();

                var properties = new Dictionary<string, string>
                {
                    { "Method", httpContext.Request.HttpMethod },
                    { "SOAPAction", httpContext.Request.Headers["SOAPAction"] }
                };

                // The start time is derived from the current UTC time: if 250 ms have elapsed,
                // start is now minus 250 ms. Success means a 2xx status, so 200 and 204 count,
                // while 304 and 500 do not.
                Telemetry.TrackRequest(
                    httpContext.Request.Url.AbsoluteUri,
                    properties,
                    DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(stopWatch.ElapsedMilliseconds),
                    stopWatch.Elapsed,
                    httpContext.Response.StatusCode.ToString(CultureInfo.InvariantCulture),
                    httpContext.Response.StatusCode >= 200 &&
                    httpContext.Response.StatusCode < 300);
            }
        }

        internal virtual void AppendRequestWasRestartedHeaderToResponseIfRequired(HttpContextBase httpContext)
        {
            // Nothing is echoed when the response already carries the internal response-ended
            // header.
            if (httpContext.Response.Headers["Aras-Internal-Response-Was-Ended"] != null)
                return;

            string headerValue = httpContext.Request.Headers["Aras-Request-Processing-Was-Internally-Restarted"];

            // The request's restart header value is copied unchanged, and only when the request
            // carried it.
            if (headerValue != null)
                httpContext.Response.Headers.Add("Aras-Request-Processing-Was-Internally-Restarted", headerValue);
        }

        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        /// An <see cref="T:System.EventArgs"/> that contains the event data.
        /// </param>
        protected void Application_Error(object sender, EventArgs e)
        {
            try
            {
                // Exceptions thrown by the handler itself are caught and logged, so handling an
                // error does not raise another unhandled one.
                ErrorHandler.GlobalHandler(sender);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
            }
        }

        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        /// An <see cref="T:System.EventArgs"/> that contains the event data.
        /// </param>
        protected void Application_End(object sender, EventArgs e)
        {
            // Stops SQL dependency listeners, then disposes the diagnostics factory created in
            // Application_Start.
            InnovatorSQLServerDatabase.SqlDependencyStopAllListeners();
            _diagnosticsFactory.Dispose();
        }

        protected virtual void Session_End()
        {
          // If any of the three session values is missing, the method returns without a logoff.
          if ((Session["arasUSERID"] == null) || (Session["arasSESSID"] == null) || (Session["DatabaseName"] == null))
            {
              return;
            }
          using (ICallContextInternal cco = new CallContextInternal(this))
          {
            var arasSessionId = VisualBasic.CompilerServices.Conversions.ToString(Session["arasSESSID"]);
            // Database globals are initialized from the session's database name before the session
            // lookup and the logoff use the database.
            cco.DB.InitGlobalDBVariables(VisualBasic.CompilerServices.Conversions.ToString(Session["DatabaseName"]));
            // Returns early when the session id is no longer active, so logoff runs only for
            // sessions still known as active.
            if (cco.CacheArasSessionManager.GetActiveUserInfo(arasSessionId) == null)
              return;
            cco.LogoffModule.Logoff(false, true);
          }
        }
        #endregion

        #endregion
    }
    #endregion
}
