/*
 * Runs a conversion task on an external conversion server through a SOAP client and records the
 * outcome on the task. IInternalMethod_Main builds a ConversionTask from the request item, calls
 * InvokeTargetServer and echoes the request item in the response. The default InvokeTargetServer
 * picks a conversion server and its impersonation login with an SQL query. RunConvertOperation
 * then sets up the binding and authentication headers and starts ExecuteConvertOperation, which
 * awaits the call. The result or error is written back through HandleConversionResult, which
 * reloads the task's user_data over a loopback connection; if the first call fails with a token
 * error, it is retried once with renewed authentication.
 */
using System;
using Aras.ConversionFramework;
using Aras.ConversionFramework.Models;
using Aras.IOM;
using Aras.IOM.OAuth;
using Aras.Server.Core;
using System.Threading.Tasks;
using Aras.Server.Core.Abstractions.Internal;
using Aras.ConversionFramework.Models.DAL;
using Aras.ConversionFramework.Proxy;
using Aras.Net;
using Microsoft.Extensions.Logging;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml;
using System.Globalization;
using System.Threading;
using Aras.Server.OAuth;
using Aras.Server.Security;

namespace Aras.Server.Core
{
    internal class InvokeStandardConverter : IInternalMethod
    {
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IInnovatorContext _context;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IServerConnection _serverConnection;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly ITokenProtectedFunctionsPublicAPI _tokenProtectedFunctions;
        private readonly IDiscoveryDocumentProvider _discoveryDocumentProvider;
        private readonly IAuthenticatorFactory _authenticatorFactory;

        /// <summary>
        /// Protected so derived classes can pass the logger to their background tasks.
        /// </summary>
        protected readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Created on the first request and reused on the retry. _protocolInfo and
        /// _conversionServerUrl are set in InvokeTargetServer and read by later steps.
        /// </summary>
        private IAuthenticator _authenticator;
        private ProtocolInfo _protocolInfo;
        private Uri _conversionServerUrl;

        /// <summary>
        /// Stays true until a token error triggers the single retry. It selects PreAuthenticate or
        /// Authenticate in RunConvertOperation and stops ShouldTryToRenewToken from allowing a
        /// second retry.
        /// </summary>
        private bool _isFirstRequest = true;

        public InvokeStandardConverter(
            IDatabase database,
            IErrorLookup errorLookup,
            IInnovatorContext context,
            ILogonUserInfo logonUserInfo,
            IServerConnection serverConnection,
            IServerEnvironment serverEnvironment,
            ITokenProtectedFunctionsPublicAPI tokenProtectedFunctions,
            ILogger<InvokeStandardConverter> logger,
            IDiscoveryDocumentProvider discoveryDocumentProvider,
            IAuthenticatorFactory authenticatorFactory)
        {
            _database = database;
            _errorLookup = errorLookup;
            _context = context;
            _logonUserInfo = logonUserInfo;
            _serverConnection = serverConnection;
            _serverEnvironment = serverEnvironment;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _logger = logger;
            _discoveryDocumentProvider = discoveryDocumentProvider;
            _authenticatorFactory = authenticatorFactory;
        }

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom, eventData);
        }

        /// <summary>
        /// Lists the servers that support the converter type of the task's rule, each with the
        /// login of its impersonation user read through the token-protected USER function, ordered
        /// by priority SORT_ORDER. For file conversions, priority rows are limited to the
        /// RELATED_ID of the LOCATED rows for the file's highest FILE_VERSION; otherwise priorities
        /// are joined by server alone.
        /// </summary>
        protected virtual string GetConversionServerQuery(bool isFileConversion)
        {
            string conversionServerQuery =
@"SELECT cserver.NAME NAME, cserver.id ID, cserver.URL URL, usr.LOGIN_NAME USERNAME FROM CONVERSIONSERVER cserver
INNER JOIN CONVERSIONTASK ctask ON ctask.id = @taskID
INNER JOIN CONVERSIONRULE crule ON crule.id = ctask.RULE_ID
INNER JOIN CONVERSIONSERVERCONVERTERTYPE cserverctype ON cserverctype.RELATED_ID = crule.CONVERTER_TYPE AND cserver.ID = cserverctype.SOURCE_ID
" + (isFileConversion ? "INNER JOIN LOCATED filelocated ON filelocated.SOURCE_ID = ctask.FILE_ID AND filelocated.FILE_VERSION = (SELECT MAX(FILE_VERSION) FROM LOCATED WHERE SOURCE_ID = ctask.FILE_ID)" : string.Empty) + @"
INNER JOIN CONVERSIONSERVERPRIORITY cpriority ON " + (isFileConversion ? "cpriority.SOURCE_ID = filelocated.RELATED_ID AND " : string.Empty) + @"cserver.ID = cpriority.RELATED_ID
INNER JOIN [tokenprotected].[USER](@secureToken) usr ON usr.ID = cserver.IMPERSONATION_USER_ID
ORDER BY cpriority.SORT_ORDER";

            return conversionServerQuery;
        }

        /// <summary>
        /// Shared entry point used by this class's Main and by its subclasses' Main
        /// implementations.
        /// </summary>
        protected void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            //http request item node
            var inputItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var itemData = new Innovator(_serverConnection).newItem();
            itemData.dom = inDom;
            itemData.node = inputItem;

            var ctask = new ConversionTask { Item = itemData };
            // The ID comes from the request item; an empty ID stops the call before any server
            // lookup.
            if (string.IsNullOrEmpty(ctask.ID))
            {
                throw new InvalidOperationException(_errorLookup.Lookup("Conversion_ConversionTaskIDPropertyIsNullOrEmpty"));
            }

            // The response is built once InvokeTargetServer returns, while the conversion work it
            // started can still be running.
            InvokeTargetServer(inDom, ctask);

            // The output echoes a copy of the request item inside the result borders, not the
            // conversion result.
            var resultNode = Soap.MakeBordersImplementation(outDom);
            resultNode.AppendChild(outDom.ImportNode(inputItem, true));
        }

        protected virtual void InvokeTargetServer(XmlDocument inDom, ConversionTask ctask)
        {
            // Null means the query found no server for the task's converter type; the error
            // message names the task ID and the converter type name.
            var request = AskConversionRequestParameters(ctask);
            if (request == null)
            {
                throw new InvalidOperationException(_errorLookup.Lookup("Conversion_MissedConversionServer", ctask.ID, ctask.Rule.ConverterType.Name));
            }

            // The stored URL is a pattern passed through TransformUrl before use; the resulting
            // scheme later picks the binding's security mode.
            _conversionServerUrl = new Uri(_serverEnvironment.TransformUrl(request.UrlPattern));
            // Stored for ShouldTryToRenewToken, which decides retries by protocol type.
            _protocolInfo = _discoveryDocumentProvider.GetDiscoveryDocument().ProtocolInfo;

            // The logged-on user's name and password and the loopback URL are what
            // HandleConversionResult later uses to connect back; the request carries the chosen
            // server's impersonation login.
            var convertOperationContext = new ConversionOperationContext(
                _logonUserInfo.ArasUser,
                _logonUserInfo.ArasUserPassword,
                request.DbName,
                _serverEnvironment.LoopbackUrl,
                inDom,
                ctask,
                request);

            RunConvertOperation(convertOperationContext);
        }

        private void RunConvertOperation(ConversionOperationContext operationContext)
        {
            // HTTPS URLs use Transport security and other schemes use none. The send timeout is
            // the rule's Timeout in minutes (10 gives ten minutes), and received messages are
            // capped only at int.MaxValue bytes.
            var binding = new BasicHttpBinding(_conversionServerUrl.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, SendTimeout = TimeSpan.FromMinutes(operationContext.Ctask.Rule.Timeout) };
            var clientCertificate = ApplicationRequestProvider.Instance.GetClientCertificate(_conversionServerUrl);
            binding.ConfigureClientCredentialType(_conversionServerUrl, clientCertificate);

            // A new client is built on each call, including the retry, and ExecuteConvertOperation
            // disposes it.
            var endpointContext = new ConversionServiceClient(binding, new EndpointAddress(_conversionServerUrl));
            endpointContext.SetClientCertificate(_conversionServerUrl, clientCertificate);
            // The scope makes OperationContext.Current refer to this client's channel, so the HTTP
            // header property set below goes on its outgoing message.
            using (new OperationContextScope(endpointContext.InnerChannel))
            {
                var httpRequestProperty = new HttpRequestMessageProperty();

                if (_isFirstRequest)
                {
                    // The current request's token is reused only when its user matches the
                    // server's impersonation login exactly, under ordinal comparison; otherwise
                    // the authenticator gets null.
                    var accessToken = string.Equals(
                        _context.TokenValidationInfo?.User,
                        operationContext.RequestParameters.UserName,
                        StringComparison.Ordinal)
                            ? _context.TokenValidationInfo?.Token
                            : null;

                    _authenticator = _authenticatorFactory.CreateImpersonateAuthenticator(
                        operationContext.RequestParameters.UserName,
                        operationContext.RequestParameters.DbName,
                        accessToken);

                    _authenticator.PreAuthenticate(httpRequestProperty);
                }
                else
                {
                    // On the retry, the authenticator from the first attempt is reused rather than
                    // created again.
                    _authenticator.Authenticate(httpRequestProperty);
                }

                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                // The returned task is not awaited; the result or error is handled inside
                // ExecuteConvertOperation. The whole task item node is sent as the task text.
                ExecuteConvertOperation(endpointContext, operationContext.Ctask.Item.node.OuterXml, operationContext);
            }
        }

        private async Task ExecuteConvertOperation(ConversionServiceClient client, string task, ConversionOperationContext context)
        {
            try
            {
                // The client is disposed after the call and after any retry started from the catch
                // below.
                using (client)
                {
                    try
                    {
                        var results = await client.ConvertAsync(task);

                        HandleConversionResult(context, new ConversionResult(results));
                    }
                    // We expect 2 exception types since soapUI doesn't allow to set context-sensitive WWW-Authenticate headers.
                    // Once support for token authentication is added to soapUI or we drop support for it, this exception handling will not be used.
                    catch (Exception exc)
                    {
                        // A token error on the first attempt clears _isFirstRequest before the
                        // call is run again, so a second failure falls through to the error
                        // result.
                        if (ShouldTryToRenewToken(exc))
                        {
                            _isFirstRequest = false;
                            RunConvertOperation(context);
                        }
                        else
                        {
                            HandleConversionResult(context, new ConversionResult(exc));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner handling throws, including failures in
                // HandleConversionResult, and only logs it.
                _logger.UnhandledException(ex, "Convert exception");
            }
        }

        /// <summary>
        /// Rebuilds the task from the request item, then fetches only the user_data of the stored
        /// task with the same type and ID and copies it across, so completion sees the user data as
        /// currently saved. An error response throws ItemErrorException.
        /// </summary>
        public ConversionTask GetConversionTaskAfterConvert(IServerConnection connection, System.Xml.XmlDocument inDom, IErrorLookup errorLookup)
        {
            //http request item node
            var inn = IomFactory.CreateInnovator(connection);

            var inputItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var itemData = inn.newItem();
            itemData.dom = inDom;
            itemData.node = inputItem;

            var task = new ConversionTask { Item = itemData };
            var taskId = task.ID;
            var taskType = task.Type;

            var taskItem = inn.newItem(taskType, "get");
            taskItem.setID(taskId);
            taskItem.setAttribute("select", "user_data");
            taskItem = taskItem.apply();
            if (taskItem.isError())
            {
                throw new ItemErrorException(taskItem);
            }

            var clientTask = new ConversionTask { Item = taskItem };

            task.UserData = clientTask.UserData;
            return task;
        }

        /// <summary>
        /// Both overloads connect with the UTC time zone name; this one signs in with a name and
        /// password, the other with an authenticator.
        /// </summary>
        public static HttpServerConnection CreateInternalHttpServerConnection(string url, string database, string userName, string userPassword)
        {
            return new HttpServerConnection(url, database, userName, userPassword, null, "UTC");
        }

        public static HttpServerConnection CreateInternalHttpServerConnection(string url, string database, IAuthenticator authenticator)
        {
            return new HttpServerConnection(url, database, authenticator, null, "UTC");
        }

        private void HandleConversionResult(ConversionOperationContext context, ConversionResult result)
        {
            // Connects back to this server as the logged-on user, through the loopback URL held in
            // the context.
            HttpServerConnection connection = CreateInternalHttpServerConnection(context.Url, context.Database, context.UserName, context.UserPassword);
            // Login happens outside the try, so if it fails, Logout is skipped and the result is
            // not recorded.
            connection.Login();

            try
            {
                var metadataTask = GetConversionTaskAfterConvert(connection, context.ItemData, _errorLookup);
                metadataTask.OnConvertCompleted(result);
            }
            finally
            {
                connection.Logout();
            }
        }

        /// <summary>
        /// Allows a retry only on the first attempt, and only when the error matches the protocol
        /// named in the discovery document.
        /// </summary>
        private bool ShouldTryToRenewToken(Exception ex)
        {
            if (!_isFirstRequest)
            {
                _logger.LogDebug(
                    ex,
                    "Exception during conversion process, do not try to renew access token as this is not 1st request failed due to 401/498 errors.");

                return false;
            }

            _logger.LogDebug(
                ex,
                "Exception during conversion process, so making decision if access token should be renewed.");

            // Rest401 case: a MessageSecurityException whose message carries the Bearer
            // invalid_token error.
            var shouldTryToRenewTokenBasedOnHeader =
                _protocolInfo.ProtocolType == ProtocolType.Rest401
                    && ex is MessageSecurityException
                    && ex.Message.Contains("Bearer error=\"invalid_token\"");

            // Rest498 case: a ProtocolException whose message contains the unauthorized status
            // code, formatted with the invariant culture so that, for example, 498 appears as the
            // plain digits 498.
            var shouldTryToRenewTokenBasedOnHttpStatus =
                _protocolInfo.ProtocolType == ProtocolType.Rest498
                    && ex is ProtocolException
                    && ex.Message.Contains(_protocolInfo.UnauthorizedStatusCode.ToString(CultureInfo.InvariantCulture));

            var shouldTryToRenewToken = shouldTryToRenewTokenBasedOnHeader || shouldTryToRenewTokenBasedOnHttpStatus;

            _logger.LogDebug("Is access token should be renewed: {decision}.", shouldTryToRenewToken);

            return shouldTryToRenewToken;
        }

        private ConversionRequestParameters AskConversionRequestParameters(ConversionTask ctask)
        {
            // A non-empty FileID switches the query to the file-based priority filter.
            bool isFileConversion = !string.IsNullOrEmpty(ctask.FileID);
            var conversionServerQuery = GetConversionServerQuery(isFileConversion);
            var queryParameters = new InnovatorDBCommandParameterCollection
                                      {
                                          { "@secureToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken },
                                          { "@taskID", InnovatorDataType.item_, ctask.ID }
                                      };
            // The token parameter lets the query call the token-protected USER function.
            var queryResult = _database.InnDatabase.ExecuteSelectCommand(conversionServerQuery, queryParameters);
            if (!queryResult.HasRows)
            {
                return null;
            }

            // URL and USERNAME are read from the result; the query orders the candidates by
            // SORT_ORDER.
            var url = queryResult.GetValue<string>("URL");
            var userName = queryResult.GetValue<string>("USERNAME");
            // The database name is always the current one and is not read from the query.
            var dbName = _database.DatabaseName;

            return new ConversionRequestParameters(url, userName, dbName);
        }

        /// <summary>
        /// Connection details of the chosen conversion server: the URL pattern before TransformUrl,
        /// the impersonation login and the database.
        /// </summary>
        private sealed class ConversionRequestParameters
        {
            public ConversionRequestParameters(string urlPattern, string userName, string dbName)
            {
                UrlPattern = urlPattern;
                UserName = userName;
                DbName = dbName;
            }

            public string UrlPattern { get; }

            public string UserName { get; }

            public string DbName { get; }
        }

        /// <summary>
        /// Per-call state passed from InvokeTargetServer through the retry to
        /// HandleConversionResult; Url holds the loopback URL as text.
        /// </summary>
        private class ConversionOperationContext
        {
            internal ConversionOperationContext(string login, string password, string database, Uri serverUrl, XmlDocument itemData, ConversionTask ctask, ConversionRequestParameters requestParameters)
            {
                UserName = login;
                UserPassword = password;
                Database = database;
                ItemData = itemData;
                Url = serverUrl.ToString();
                Ctask = ctask;
                RequestParameters = requestParameters;
            }

            internal string Url { get; }

            internal string UserName { get; }

            internal string UserPassword { get; }

            internal string Database { get; }

            internal XmlDocument ItemData { get; }

            internal ConversionTask Ctask { get; }

            internal ConversionRequestParameters RequestParameters { get; }
        }
    }
}
