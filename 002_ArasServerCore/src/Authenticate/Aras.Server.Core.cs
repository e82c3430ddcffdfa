/*
 * Handles authentication requests as mediator actions and keeps some related user state. The
 * Authenticate action carries the HTTP context and an ordered list of delegates.
 * GetAuthenticateInfoHandler turns each delegate into a source-specific action, either a bearer
 * token or an AUTHUSERTOKEN header token, and stops at the first source that is found. The
 * resulting BaseAuthenticateInfo is handed to IAuthenticateInternal. Separate handlers check
 * credentials against configured lockout settings and record the user's last login date and last
 * activity time.
 */
namespace Aras.Server.Core.Authenticate
{
    /// <summary>
    /// Records activity on the cached session that matches the action's session id, using the
    /// Innovator database handle.
    /// </summary>
    internal sealed class SetLastActivityTimeHandler : Aras.Mediator.IActionHandler<SetLastActivityTime>
    {
        private readonly IDatabase _database;
        private readonly ICacheArasSessionManager _cacheArasSessionManager;

        public SetLastActivityTimeHandler(IDatabase database, ICacheArasSessionManager cacheArasSessionManager)
        {
            _database = database;
            _cacheArasSessionManager = cacheArasSessionManager;
        }

        public void Invoke(SetLastActivityTime action)
        {
            // A session id with no cached user info makes the null-conditional skip the call, so
            // an unknown or expired session is ignored instead of raising an error.
            _cacheArasSessionManager.GetActiveUserInfo(action.ArasSessionId)?.SetLastActivityTime(_database.InnDatabase);
        }
    }
}
namespace Aras.Server.Core.Authenticate
{
    using Aras.Mediator;
    using Aras.Server.Core.DBClasses.Interfaces;
    using Aras.Server.Core.Abstractions.Internal;
    using System;

    /// <summary>
    /// Writes the current UTC time into the logged-on user's last_login_date column. It does this
    /// only for validate-user actions, and only when the User item type actually defines that
    /// property.
    /// </summary>
    internal sealed class UpdateUserLastLoginDateHandler : IActionHandler<UpdateUserLastLoginDate>
    {
        private readonly ITransactionManager _transactionManager;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IActionProcessor _actionProcessor;

        public UpdateUserLastLoginDateHandler(
            ITransactionManager _transactionManager,
            ILogonUserInfo _logonUserInfo,
            IActionProcessor _actionProcessor)
        {
            this._transactionManager = _transactionManager;
            this._logonUserInfo = _logonUserInfo;
            this._actionProcessor = _actionProcessor;
        }

        public void Invoke(UpdateUserLastLoginDate action)
        {
            // Other kinds of authentication pass through this handler without touching the
            // database.
            if (action.Options.IsValidateUserAction)
            {
                // The property check runs first so the UPDATE is never issued against a User table
                // that lacks the last_login_date column.
                if (_actionProcessor.Process(new DoesItemTypeHaveProperty("User", "last_login_date")))
                {
                    // The physical table name comes from the database object rather than being
                    // written literally. The time and id go in as SQL parameters, not as
                    // concatenated text.
                    var sqlUpdateUserLastLoginDate =
                                       "UPDATE " + _transactionManager.InnovatorDatabase.GetTableName("User") +
                                       " SET [last_login_date]=@utcNow " +
                                       " WHERE [ID]=@id ";

                    // The row id comes from the current logon user info, not from the action, so
                    // the update always targets whoever is logged on now.
                    var parameters = new InnovatorDBCommandParameterCollection
                    {
                        {
                            "@utcNow", InnovatorDataType.date_, DateTime.UtcNow
                        },
                        {
                            "@id", InnovatorDataType.item_, _logonUserInfo.ArasUserId
                        },
                    };

                    _transactionManager.InnovatorDatabase.ExecuteSQL(sqlUpdateUserLastLoginDate, parameters);
                }
            }
        }
    }
}
namespace Aras.Server.Core.Authenticate
{
    using Aras.Mediator;
    using Aras.Server.Core.DBClasses.Interfaces;
    using Aras.Server.Core.Abstractions.Internal;
    using System;
    using Aras.Server.Core.Authentication;
    using Microsoft.Extensions.Logging;
    using System.Globalization;

    /// <summary>
    /// Checks the supplied user name and password. It picks a plain or a lockout-aware strategy
    /// from two cached server variables and wraps that strategy in a password-hash-format check. On
    /// failure it rolls back open transactions.
    /// </summary>
    internal sealed class ValidateUserCredentialsHandler : IActionHandler<ValidateUserCredentials>
    {
        private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
        private readonly IVariables _variables;
        private readonly IErrorLookup _errorLookup;
        private readonly IDatabase _database;
        private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        private readonly IInnovatorContext _context;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IPasswordHashAlgorithmProvider _passwordHashAlgorithmProvider;
        private readonly ITransactionManager _transactionManager;

        public ValidateUserCredentialsHandler(
            ICacheInnovatorVariables _cacheInnovatorVariables,
            IVariables _variables,
            IErrorLookup _errorLookup,
            IDatabase _database,
            ITokenProtectedFunctions _tokenProtectedFunctions,
            IInnovatorContext _context,
            ILogger<AuthenticateInternal> _logger,
            IPasswordHashAlgorithmProvider _passwordHashAlgorithmProvider,
            ITransactionManager _transactionManager)
        {
            this._cacheInnovatorVariables = _cacheInnovatorVariables;
            this._variables = _variables;
            this._errorLookup = _errorLookup;
            this._database = _database;
            this._tokenProtectedFunctions = _tokenProtectedFunctions;
            this._context = _context;
            this._logger = _logger;
            this._passwordHashAlgorithmProvider = _passwordHashAlgorithmProvider;
            this._transactionManager = _transactionManager;
        }

        public void Invoke(ValidateUserCredentials action)
        {
            var authenticateInfo = action.AuthenticateInfo;

            // A value of -1 means "not configured". Lockout needs both values to be positive, so a
            // missing variable leaves lockout off.
            int triesNum = -1;
            int duration = -1;

            VarInfo triesNumVarInfo = this._cacheInnovatorVariables.GetVarInfo("AccountLockoutThreshold_triesNum", null);

            if (triesNumVarInfo?.Value != null)
            {
                // The value is parsed with the invariant culture. A value that is not an integer
                // makes Convert throw before any strategy is built.
                triesNum = Convert.ToInt32(triesNumVarInfo.Value, CultureInfo.InvariantCulture);
            }

            VarInfo durationVarInfo = this._cacheInnovatorVariables.GetVarInfo("AccountLockoutDuration_minutes", null);

            if (durationVarInfo?.Value != null)
            {
                duration = Convert.ToInt32(durationVarInfo.Value, CultureInfo.InvariantCulture);
            }

            // Example: triesNum 5 with duration 0 leaves lockout disabled, while triesNum 5 with
            // duration 30 enables it. A zero or negative value in either variable disables
            // lockout.
            bool isAccountLockoutEnabled = duration > 0 && triesNum > 0;

            // Credentials are treated as local unless they came from a bearer token, which carries
            // its own authentication type.
            string authenticationType = "local";

            if (authenticateInfo is BearerTokenAuthenticateInfo)
            {
                authenticationType = ((BearerTokenAuthenticateInfo)authenticateInfo).AuthenticationType;
            }

            IValidateUserCredentialsStrategy validateUserStrategy;

            // Without lockout, the strategy needs only variables, error lookup and the
            // credentials. It gets no database, client IP or thresholds.
            if (!isAccountLockoutEnabled)
            {
                validateUserStrategy = new DefaultValidateUserStrategy(
                    _variables,
                    _errorLookup,
                    authenticateInfo.UserName,
                    authenticateInfo.UserPassword,
                    authenticationType);
            }
            else
            {
                // The lockout strategy also receives the client IP address, both thresholds and
                // the logger, so failed attempts can be tracked in the database.
                validateUserStrategy = new ValidateUserWithDbAccountLockoutStrategy(
                    _database,
                    _variables,
                    _tokenProtectedFunctions,
                    _errorLookup,
                    authenticateInfo.UserName,
                    authenticateInfo.UserPassword,
                    authenticationType,
                    _context.ClientIPAddress,
                    triesNum,
                    duration,
                    _logger);
            }

            // The hash algorithm is fetched once. The same value feeds the wrapping strategy and
            // the authentication exception thrown below.
            var passwordHashAlgorithm = this._passwordHashAlgorithmProvider.GetPasswordHashAlgorithm();
            // The outer strategy receives the full authenticate info and delegates to the strategy
            // chosen above.
            var validateUserCredentialsStrategy = new PasswordHashFormatValidateUserCredentialsStrategy(
                authenticateInfo,
                passwordHashAlgorithm,
                validateUserStrategy,
                _errorLookup);

            // Each of the three caught exception types rolls back transactions before leaving. Any
            // other exception type propagates without a rollback.
            try
            {
                validateUserCredentialsStrategy.Validate();
            }
            catch (DBReadWriteAccessRequiredException)
            {
                // A read/write access requirement is rethrown unchanged after the rollback.
                this._transactionManager.RollbackTransactions();
                throw;
            }
            catch (InnovatorServerAuthenticationException)
            {
                this._transactionManager.RollbackTransactions();
                throw;
            }
            catch (InnovatorServerException e)
            {
                this._transactionManager.RollbackTransactions();
                // Any other server exception is rethrown as an authentication exception. It keeps
                // the original message, the hash algorithm and the original exception as the inner
                // exception.
                throw new InnovatorServerAuthenticationException(passwordHashAlgorithm, e.Message, e);
            }
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Microsoft.AspNetCore.Http;
    using System.Collections.Generic;

    /// <summary>
    /// Request to authenticate the caller. The order of the delegates in Source sets the priority
    /// in which credential sources are tried.
    /// </summary>
    internal sealed record Authenticate(
        HttpContext HttpContext,
        ICollection<GetAuthenticateInfo.Action> Source) : IAction<AuthenticateResult>
    {
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Aras.Mediator.Autofac;

    /// <summary>
    /// Entry point for authentication. It resolves credentials through GetAuthenticateInfo, then
    /// runs the internal authenticator with the configured options.
    /// </summary>
    [ActionHandlerLifetime]
    internal sealed class AuthenticateHandler : IActionHandler<Authenticate, AuthenticateResult>
    {
        private readonly IActionProcessor _actionProcessor;
        private readonly Aras.Server.Core.Abstractions.Internal.IAuthenticateInternal _authenticateInternal;
        private readonly IPerformAuthenticationOptionsProvider _performAuthenticationOptionsProvider;

        public AuthenticateHandler(
            IActionProcessor actionProcessor, 
            Aras.Server.Core.Abstractions.Internal.IAuthenticateInternal authenticateInternal,
            IPerformAuthenticationOptionsProvider performAuthenticationOptionsProvider)
        {
            _actionProcessor = actionProcessor;
            _authenticateInternal = authenticateInternal;
            _performAuthenticationOptionsProvider = performAuthenticationOptionsProvider;
        }

        /// <summary>
        /// Lookup and authentication are two separate steps, so a request with no credentials never
        /// reaches IAuthenticateInternal.
        /// </summary>
        public AuthenticateResult Invoke(Authenticate action)
        {
            return Authenticate(AuthenticateInfo(action));
        }

        private GetAuthenticateInfoResult AuthenticateInfo(Authenticate action)
        {
            return _actionProcessor.Process(new GetAuthenticateInfo(action.HttpContext, action.Source));
        }

        private AuthenticateResult Authenticate(GetAuthenticateInfoResult getAuthenticateInfoResult)
        {
            // The result starts as unauthenticated and is only flipped after the internal call
            // returns.
            var authenticateResult = new AuthenticateResult(false);

            // Null info means no source produced credentials. It also covers a found source whose
            // info could not be built, such as a user token that decodes to no credentials.
            if (getAuthenticateInfoResult.AuthenticateInfo != null)
            {
                _authenticateInternal.Authenticate(
                    getAuthenticateInfoResult.AuthenticateInfo,
                    _performAuthenticationOptionsProvider.GetPerformAuthenticationOptions());

                // This line is reached only if Authenticate did not throw. A rejected login
                // therefore surfaces as an exception, not as a false result.
                authenticateResult.IsAuthenticated = true;
            }

            return authenticateResult;
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    /// <summary>
    /// Outcome of an Authenticate action. IsAuthenticated is settable so the handler can create the
    /// result as false and change it afterwards.
    /// </summary>
    internal class AuthenticateResult
    {
        public AuthenticateResult(bool isAuthenticated)
        {
            IsAuthenticated = isAuthenticated;
        }

        public bool IsAuthenticated { get; set; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Aras.OAuth.Model;
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Asks for bearer token validation info. A caller may pass the info in; otherwise the handler
    /// reads it from the HTTP context.
    /// </summary>
    internal sealed class GetBearerToken :
        GetAuthenticateInfoSourceBase<TokenValidationInfo>,
        IAction<GetBearerTokenResult>
    {
        public GetBearerToken(HttpContext httpContext, TokenValidationInfo source = null)
            : base(httpContext, source)
        {
        }
    }


    /// <summary>
    /// Besides the token info, the result carries the database name taken from that info.
    /// </summary>
    internal class GetBearerTokenResult : GetAuthenticateInfoSourceResult<TokenValidationInfo>
    {
        public GetBearerTokenResult(bool sourceFound, TokenValidationInfo source, string databaseName)
            : base(sourceFound, source, databaseName)
        {
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Aras.Mediator.Autofac;
    using Aras.OAuth.Model;
    using Aras.OAuth.TokenValidation;

    /// <summary>
    /// Resolves bearer token info. A value supplied on the action takes precedence over the one
    /// read from the request.
    /// </summary>
    [ActionHandlerLifetime]
    internal sealed class GetBearerTokenHandler :
        GetAuthenticateInfoSourceHandlerBase<GetBearerToken, TokenValidationInfo>,
        IActionHandler<GetBearerToken, GetBearerTokenResult>
    {
        public GetBearerTokenResult Invoke(GetBearerToken action)
        {
            var source = Source(action);
            // When no token is found, source is null, so both the found flag and the database name
            // come out false and null.
            return new GetBearerTokenResult(SourceFound(source), source, source?.Database);
        }

        protected override TokenValidationInfo Source(GetBearerToken action)
        {
            // The request is only consulted when the action carried no token info.
            return SourceFound(action.Source) ? action.Source : TokenValidationInfoHelper.Get(action.HttpContext);
        }

        protected override bool SourceFound(TokenValidationInfo source)
        {
            // Any non-null token info counts as found, with no further checks here.
            return source != null;
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Asks for authenticate info built from a bearer token. The optional source skips reading the
    /// token from the request.
    /// </summary>
    internal sealed class GetBearerTokenAuthenticateInfo :
        GetAuthenticateInfoBase<Aras.OAuth.Model.TokenValidationInfo>,
        IAction<GetAuthenticateInfoResult>
    {
        public GetBearerTokenAuthenticateInfo(HttpContext httpContext, Aras.OAuth.Model.TokenValidationInfo source = null)
            : base(httpContext, source)
        {
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Aras.Mediator.Autofac;
    using System.Collections.Generic;
    using Aras.OAuth.Model;

    /// <summary>
    /// Bearer token variant of GetAuthenticateInfoHandlerBase. It fetches token info through
    /// GetBearerToken and maps it to BearerTokenAuthenticateInfo.
    /// </summary>
    [ActionHandlerLifetime]
    internal sealed class GetBearerTokenAuthenticateInfoHandler :
        GetAuthenticateInfoHandlerBase<GetBearerTokenAuthenticateInfo, BearerTokenAuthenticateInfo, TokenValidationInfo, GetBearerTokenResult>,
        IActionHandler<GetBearerTokenAuthenticateInfo, GetAuthenticateInfoResult>
    {
        public GetBearerTokenAuthenticateInfoHandler(IActionProcessor actionProcessor)
            : base(actionProcessor)
        {
        }

        public GetAuthenticateInfoResult Invoke(GetBearerTokenAuthenticateInfo action)
        {
            return InvokeBase(action);
        }

        protected override GetBearerTokenResult Source(GetBearerTokenAuthenticateInfo action)
        {
            // Lookup goes back through the mediator, so the GetBearerToken handler decides between
            // the supplied and the request token.
            return ActionProcessor.Process(new GetBearerToken(action.HttpContext, action.Source));
        }

        /// <summary>
        /// Builds the info without a password. BearerTokenAuthenticateInfo fetches the password
        /// later, only if it is read.
        /// </summary>
        protected override BearerTokenAuthenticateInfo AuthenticateInfo(TokenValidationInfo tokenValidationInfo)
        {
            return new BearerTokenAuthenticateInfo(
                ActionProcessor,
                tokenValidationInfo.User,
                tokenValidationInfo.Token,
                tokenValidationInfo.AuthenticationType,
                ScopeCollectionToString(tokenValidationInfo.Scopes));
        }

        private static string ScopeCollectionToString(IEnumerable<string> scopes)
        {
            // Scopes are joined with single spaces: ["read", "write"] becomes "read write". Null
            // scopes become an empty string instead of throwing.
            return string.Join(" ", scopes ?? System.Array.Empty<string>());
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;

    /// <summary>
    /// Credentials derived from a validated bearer token. It keeps the raw token and authentication
    /// type, and loads the password on demand.
    /// </summary>
    internal class BearerTokenAuthenticateInfo : BaseAuthenticateInfo
    {
        private readonly IActionProcessor _actionProcessor;

        /// <summary>
        /// The password is passed to the base as null on purpose, so the first read of UserPassword
        /// triggers the lookup.
        /// </summary>
        public BearerTokenAuthenticateInfo(
            IActionProcessor actionProcessor,
            string username,
            string token,
            string authenticationType,
            string scope)
            : base(username, null, scope)
        {
            _actionProcessor = actionProcessor;
            Token = token;
            AuthenticationType = authenticationType;
        }

        /// <summary>
        /// The first read sends GetUserPassword for the user name and stores the answer in the base
        /// property, so later reads reuse it. If the lookup returns null, nothing is cached and the
        /// next read asks again.
        /// </summary>
        internal override string UserPassword
            => base.UserPassword ?? (base.UserPassword = _actionProcessor.Process(new GetUserPassword(UserName)));

        public string Token { get; }
        
        public string AuthenticationType { get; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Typed base for source-lookup actions. Source holds a value supplied by the caller, which the
    /// handler prefers over the request.
    /// </summary>
    internal abstract class GetAuthenticateInfoSourceBase<TSource> : GetAuthenticateInfoSourceBase
    {
        protected GetAuthenticateInfoSourceBase(HttpContext httpContext, TSource source)
            : base(httpContext)
        {
            Source = source;
        }

        public TSource Source { get; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Untyped base that gives source-lookup actions and handler constraints access to the HTTP
    /// context.
    /// </summary>
    internal abstract class GetAuthenticateInfoSourceBase
    {
        protected GetAuthenticateInfoSourceBase(HttpContext httpContext)
        {
            HttpContext = httpContext;
        }

        public HttpContext HttpContext { get; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Microsoft.AspNetCore.Http;
    using System.Collections.Generic;

    /// <summary>
    /// Asks for a credential source by trying an ordered list of delegates. Unlike
    /// GetAuthenticateInfo, each delegate returns a result directly instead of an action to
    /// process.
    /// </summary>
    internal sealed class GetAuthenticateInfoSource :
        GetAuthenticateInfoSourceBase<ICollection<GetAuthenticateInfoSource.Action>>,
        IAction<GetAuthenticateInfoSourceResult>
    {
        public GetAuthenticateInfoSource(HttpContext httpContext, ICollection<Action> source)
            : base(httpContext, source)
        {
        }

        /// <summary>
        /// Each delegate receives the mediator and the action, so it can dispatch further actions
        /// and read the HTTP context.
        /// </summary>
        public delegate GetAuthenticateInfoSourceResult Action(
            IActionProcessor actionProcessor,
            GetAuthenticateInfoSource action);
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Aras.Mediator.Autofac;

    [ActionHandlerLifetime]
    internal sealed class GetAuthenticateInfoSourceHandler :
        IActionHandler<GetAuthenticateInfoSource, GetAuthenticateInfoSourceResult>
    {
        private readonly IActionProcessor _actionProcessor;

        public GetAuthenticateInfoSourceHandler(IActionProcessor actionProcessor)
        {
            _actionProcessor = actionProcessor;
        }

        /// <summary>
        /// Tries the delegates in collection order and returns the first result whose SourceFound
        /// is true. Later delegates are not invoked once a source is found.
        /// </summary>
        public GetAuthenticateInfoSourceResult Invoke(GetAuthenticateInfoSource action)
        {
            GetAuthenticateInfoSourceResult invokeResult = null;

            foreach (var source in action.Source)
            {
                invokeResult = source.Invoke(_actionProcessor, action);

                if (invokeResult.SourceFound)
                {
                    break;
                }
            }

            // This covers both an empty delegate list and a list where nothing matched. Either way
            // the caller gets a fresh result with SourceFound false and a null DatabaseName, not
            // the last miss.
            if (invokeResult == null || !invokeResult.SourceFound)
            {
                return new GetAuthenticateInfoSourceResult();
            };

            return invokeResult;
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    /// <summary>
    /// Contract for handlers that find a raw credential source. Source returns a candidate, and
    /// SourceFound decides whether that candidate counts.
    /// </summary>
    internal abstract class GetAuthenticateInfoSourceHandlerBase<TGetAuthenticateInfoSource, TAuthenticateInfoSource>
        where TGetAuthenticateInfoSource : GetAuthenticateInfoSourceBase
    {
        protected abstract TAuthenticateInfoSource Source(TGetAuthenticateInfoSource action);

        protected abstract bool SourceFound(TAuthenticateInfoSource source);
    }
}
namespace Aras.Server.Core.Authentication
{
    /// <summary>
    /// Result of a source lookup. The public parameterless constructor yields the "not found" state
    /// with a null database name.
    /// </summary>
    internal class GetAuthenticateInfoSourceResult
    {
        public GetAuthenticateInfoSourceResult()
        {
        }

        protected GetAuthenticateInfoSourceResult(bool sourceFound, string databaseName)
        {
            SourceFound = sourceFound;
            DatabaseName = databaseName;
        }

        public bool SourceFound { get; }

        public string DatabaseName { get; }
    }

    /// <summary>
    /// Typed result that adds the found source value. Its constructor is protected, so only derived
    /// result types create it.
    /// </summary>
    internal class GetAuthenticateInfoSourceResult<TSource> : GetAuthenticateInfoSourceResult
    {
        protected GetAuthenticateInfoSourceResult(bool sourceFound, TSource source, string databaseName)
            : base(sourceFound, databaseName)
        {
            Source = source;
        }

        public TSource Source { get; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Typed base for authenticate-info actions. Source carries an optional caller-supplied
    /// credential value.
    /// </summary>
    internal abstract class GetAuthenticateInfoBase<TSource> : GetAuthenticateInfoBase
    {
        protected GetAuthenticateInfoBase(HttpContext httpContext, TSource source)
            : base(httpContext)
        {
            Source = source;
        }

        public TSource Source { get; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Untyped base for authenticate-info actions, holding the HTTP context of the request.
    /// </summary>
    internal abstract class GetAuthenticateInfoBase
    {
        protected GetAuthenticateInfoBase(HttpContext httpContext)
        {
            HttpContext = httpContext;
        }

        public HttpContext HttpContext { get; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Microsoft.AspNetCore.Http;
    using System.Collections.Generic;

    /// <summary>
    /// Asks for authenticate info from an ordered list of possible credential sources.
    /// </summary>
    internal sealed class GetAuthenticateInfo :
        GetAuthenticateInfoBase<ICollection<GetAuthenticateInfo.Action>>,
        IAction<GetAuthenticateInfoResult>
    {
        public GetAuthenticateInfo(HttpContext httpContext, ICollection<Action> source)
            : base(httpContext, source)
        {
        }

        /// <summary>
        /// Each delegate maps this action to a concrete action, for example a bearer-token or
        /// user-token info request, which the handler then processes.
        /// </summary>
        public delegate IAction<GetAuthenticateInfoResult> Action(GetAuthenticateInfo action);
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Aras.Mediator.Autofac;

    [ActionHandlerLifetime]
    internal sealed class GetAuthenticateInfoHandler :
        IActionHandler<GetAuthenticateInfo, GetAuthenticateInfoResult>
    {
        private readonly IActionProcessor _actionProcessor;

        public GetAuthenticateInfoHandler(IActionProcessor actionProcessor)
        {
            _actionProcessor = actionProcessor;
        }

        /// <summary>
        /// Builds and processes the action from each delegate in order, stopping at the first
        /// result with SourceFound true.
        /// </summary>
        public GetAuthenticateInfoResult Invoke(GetAuthenticateInfo action)
        {
            GetAuthenticateInfoResult invokeResult = null;

            foreach (var source in action.Source)
            {
                // Every candidate action goes through the mediator, so each credential type is
                // resolved by its own registered handler.
                invokeResult = _actionProcessor.Process(source.Invoke(action));

                if (invokeResult.SourceFound)
                {
                    break;
                }
            }

            // With no delegates or no match, an empty result is returned with SourceFound false
            // and AuthenticateInfo null.
            if (invokeResult == null || !invokeResult.SourceFound)
            {
                return new GetAuthenticateInfoResult();
            };

            return invokeResult;
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;

    /// <summary>
    /// Template for handlers that turn a raw credential source into authenticate info. First the
    /// subclass looks up the source, then it builds the info only if the source was found.
    /// </summary>
    internal abstract class GetAuthenticateInfoHandlerBase<TGetAuthenticateInfo, TAuthenticateInfo, TAuthenticateInfoSource, TGetAuthenticateInfoSourceResult>
        where TGetAuthenticateInfo : GetAuthenticateInfoBase<TAuthenticateInfoSource>
        where TAuthenticateInfo : BaseAuthenticateInfo
        where TGetAuthenticateInfoSourceResult : GetAuthenticateInfoSourceResult<TAuthenticateInfoSource>
    {
        protected GetAuthenticateInfoHandlerBase(IActionProcessor actionProcessor)
        {
            ActionProcessor = actionProcessor;
        }

        protected IActionProcessor ActionProcessor { get; }

        /// <summary>
        /// Set at the start of InvokeBase, so subclass overrides can read the action being
        /// processed during that call.
        /// </summary>
        protected TGetAuthenticateInfo Action { get; private set; }

        protected abstract TGetAuthenticateInfoSourceResult Source(TGetAuthenticateInfo action);

        protected abstract TAuthenticateInfo AuthenticateInfo(TAuthenticateInfoSource source);

        /// <summary>
        /// The action must be stored before Source runs, because subclasses may rely on Action
        /// during the lookup.
        /// </summary>
        protected GetAuthenticateInfoResult InvokeBase(TGetAuthenticateInfo action)
        {
            Action = action;
            return From(Source(action));
        }

        private GetAuthenticateInfoResult From(TGetAuthenticateInfoSourceResult getSourceResult)
        {
            // When nothing is found, AuthenticateInfo is never called and the info stays null.
            var authenticateInfo = getSourceResult.SourceFound
                ? AuthenticateInfo(getSourceResult.Source)
                : default;

            // SourceFound can be true while the info is null. This happens when the subclass
            // returns null, as with a user token that decodes to no credentials, and the
            // Authenticate handler then reports unauthenticated.
            return new GetAuthenticateInfoResult(getSourceResult.SourceFound, authenticateInfo);
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    /// <summary>
    /// Outcome of an authenticate-info lookup. The parameterless constructor means nothing was
    /// found.
    /// </summary>
    internal class GetAuthenticateInfoResult
    {
        public GetAuthenticateInfoResult()
        {
        }

        public GetAuthenticateInfoResult(bool sourceFound, BaseAuthenticateInfo authenticateInfo)
        {
            SourceFound = sourceFound;
            AuthenticateInfo = authenticateInfo;
        }

        public bool SourceFound { get; }

        public BaseAuthenticateInfo AuthenticateInfo { get; }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Microsoft.Extensions.Primitives;
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Asks for the user token string. Unless a non-empty token is supplied, it is read from the
    /// AUTHUSERTOKEN request header.
    /// </summary>
    internal sealed class GetUserToken : GetAuthenticateInfoSourceBase<string>, IAction<GetUserTokenResult>
    {
        public const string HeaderNameDefault = "AUTHUSERTOKEN";

        /// <summary>
        /// The header name is fixed to the default, because the action offers no way to set it.
        /// </summary>
        public string HeaderName { get; } = HeaderNameDefault;

        public GetUserToken(HttpContext httpContext, string source = null)
            : base(httpContext, source)
        {
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Microsoft.Extensions.Primitives;

    /// <summary>
    /// User tokens carry no database name, so the result always reports null for it.
    /// </summary>
    internal class GetUserTokenResult : GetAuthenticateInfoSourceResult<string>
    {
        public GetUserTokenResult(bool sourceFound, string source)
            : base(sourceFound, source, null)
        {
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Common.Cryptography;
    using Aras.Mediator;
    using Aras.Mediator.Autofac;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Primitives;

    /// <summary>
    /// Resolves the user token. It prefers a non-empty supplied value and otherwise reads the
    /// request header.
    /// </summary>
    [ActionHandlerLifetime]
    internal sealed class GetUserTokenHandler :
        GetAuthenticateInfoSourceHandlerBase<GetUserToken, string>,
        IActionHandler<GetUserToken, GetUserTokenResult>
    {
        public GetUserTokenResult Invoke(GetUserToken action)
        {
            var source = Source(action);
            return new GetUserTokenResult(SourceFound(source), source);
        }

        protected override string Source(GetUserToken action)
        {
            // An empty supplied string is treated as missing and falls back to the header.
            return SourceFound(action.Source) ? action.Source : FromHeader(action);
        }

        protected override bool SourceFound(string source)
        {
            // Both null and empty count as not found, so a blank header yields a not-found result.
            return !string.IsNullOrEmpty(source);
        }

        private static string FromHeader(GetUserToken action)
        {
            // A missing header leaves a default StringValues, which converts to a null string.
            // Several header values convert to one comma-joined string.
            action.HttpContext.Request.Headers.TryGetValue(action.HeaderName, out StringValues source);
            return source;
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Asks for authenticate info from a user token, with an optional token that skips the header
    /// lookup.
    /// </summary>
    internal sealed class GetUserTokenAuthenticateInfo : GetAuthenticateInfoBase<string>, IAction<GetAuthenticateInfoResult>
    {
        public GetUserTokenAuthenticateInfo(HttpContext httpContext, string source = null)
            : base(httpContext, source)
        {
        }
    }
}
namespace Aras.Server.Core.Authentication
{    
    using Aras.Mediator;
    using Aras.Mediator.Autofac;
    using Aras.Common.Cryptography;

    /// <summary>
    /// User token variant of GetAuthenticateInfoHandlerBase. It decrypts the token with the
    /// injected symmetric algorithms to recover the user name and password.
    /// </summary>
    [ActionHandlerLifetime]
    internal sealed class GetUserTokenAuthenticateInfoHandler :
        GetAuthenticateInfoHandlerBase<GetUserTokenAuthenticateInfo, UserTokenAuthenticateInfo, string, GetUserTokenResult>,
        IActionHandler<GetUserTokenAuthenticateInfo, GetAuthenticateInfoResult>
    {
        private readonly ISymmetricAlgorithms _symmetricAlgorithms;

        public GetUserTokenAuthenticateInfoHandler(IActionProcessor actionProcessor, ISymmetricAlgorithms symmetricAlgorithms)
            : base(actionProcessor)
        {
            _symmetricAlgorithms = symmetricAlgorithms;
        }

        public GetAuthenticateInfoResult Invoke(GetUserTokenAuthenticateInfo action)
        {
            return InvokeBase(action);
        }

        protected override GetUserTokenResult Source(GetUserTokenAuthenticateInfo action)
        {
            return ActionProcessor.Process(new GetUserToken(action.HttpContext, action.Source));
        }

        /// <summary>
        /// Returns null when the token decodes to no credentials. In that case the surrounding
        /// result still reports the source as found.
        /// </summary>
        protected override UserTokenAuthenticateInfo AuthenticateInfo(string userToken)
        {
            UserTokenAuthenticateInfo result = null;

            try
            {
                // The returned array holds the password at index 1 and the user name at index 2,
                // matching the named arguments below.
                var credentialValues = Aras.Server.Core.BrokerService.AuthenticationBrokerImplementation.GetUserCredential(userToken, _symmetricAlgorithms);

                if (credentialValues != null)
                {
                    result = new UserTokenAuthenticateInfo(
                        userName: credentialValues[2],
                        userPassword: credentialValues[1]);
                }
            }
            catch (WrongTokenFormatException)
            {
                // A badly formatted token does not throw here. It yields info with a fixed
                // invalid-user name and an empty password, so the request continues to
                // authentication under that name. Other exception types propagate.
                result = new UserTokenAuthenticateInfo("auth.token.invalid.user", string.Empty);
            }

            return result;
        }
    }
}
namespace Aras.Server.Core.Authentication
{   
    /// <summary>
    /// Credentials recovered from a user token. They always have an empty scope.
    /// </summary>
    internal class UserTokenAuthenticateInfo : BaseAuthenticateInfo
    {
        public UserTokenAuthenticateInfo(string userName, string userPassword)
            : base(userName, userPassword, "")
        {
        }
    }
}
namespace Aras.Server.Core.Authentication
{
    using Aras.Mediator;

    /// <summary>
    /// Asks for the stored password of the named user. BearerTokenAuthenticateInfo sends it the
    /// first time its password is read.
    /// </summary>
    internal sealed record GetUserPassword(string Username) : IAction<string>
    {
    }
}
