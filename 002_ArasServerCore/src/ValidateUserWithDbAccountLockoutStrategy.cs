/*
 * Validates a login against the database while counting failed attempts per login name and client
 * IP, and blocks further tries once a threshold is reached. Validate first calls a stored
 * procedure with the credentials, and a found, unblocked user is recorded through IVariables. Any
 * other outcome starts a cleanup of expired lockout rows, raises the attempt counter with a MERGE,
 * and throws either a blocked-account or an authentication-failed error. Both database calls use
 * the connection from GetConnection.
 */
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Aras.Server.Core
{
    internal class ValidateUserWithDbAccountLockoutStrategy : IValidateUserCredentialsStrategy
    {
        /// <summary>
        /// Number of failures allowed before blocking; must be positive. With 3, the third failure
        /// inside a window already produces the blocked message.
        /// </summary>
        readonly int _accountLockoutThresholdTriesNum;
        /// <summary>
        /// Length of the lockout window in minutes. Each failure moves the window's end to now plus
        /// this value.
        /// </summary>
        readonly int _accountLockoutDurationMinutes;
        readonly string _clientIp;
        readonly string _loginName;
        readonly string _password;
        readonly string _authenticationType;
        readonly IVariables _variables;
        readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        readonly IDatabase _db;
        readonly IErrorLookup _errorLookup;
        readonly Microsoft.Extensions.Logging.ILogger _logger;

        internal ValidateUserWithDbAccountLockoutStrategy(
            IDatabase db,
            IVariables variables,
            ITokenProtectedFunctions tokenProtectedFunctions,
            IErrorLookup errorLookup,
            string loginName,
            string password,
            string authenticationType,
            string clientIp,
            int accountLockoutThresholdTriesNum,
            int accountLockoutDurationMinutes,
            Microsoft.Extensions.Logging.ILogger logger)
        {
            // Empty strings are rejected too, with ArgumentNullException.
            if (string.IsNullOrEmpty(loginName)) { throw new ArgumentNullException("loginName"); }
            if (string.IsNullOrEmpty(password)) { throw new ArgumentNullException("password"); }
            if (string.IsNullOrEmpty(clientIp)) { throw new ArgumentNullException("clientIp"); }
            if (accountLockoutDurationMinutes <= 0) { throw new ArgumentException("accountLockoutDurationMinutes must have positive value."); }
            if (accountLockoutThresholdTriesNum <= 0) { throw new ArgumentException("accountLockoutThresholdTriesNum must have positive value."); }

            _db = db != null ? db : throw new ArgumentNullException("db");
            _variables = variables != null ? variables : throw new ArgumentNullException("variables");
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _loginName = loginName;
            _password = password;
            _authenticationType = authenticationType;
            _clientIp = clientIp;
            _accountLockoutDurationMinutes = accountLockoutDurationMinutes;
            _accountLockoutThresholdTriesNum = accountLockoutThresholdTriesNum;
            _errorLookup = errorLookup;
            _logger = logger;
        }

        public void Validate()
        {
            IInnovatorDataSet userInfo = GetUserInfo();
            string userId = null;
            var usedAttempts = 0;

            if (userInfo != null && !userInfo.Eof)
            {
                // FAILED_ATTEMPTS comes from the procedure's result, so a correct password still
                // fails while the stored count is at or above the threshold.
                usedAttempts = Convert.ToInt32(userInfo["FAILED_ATTEMPTS", 0], CultureInfo.InvariantCulture);
                userId = userInfo["ID"].ToString();
            }

            // Example: with threshold 5 and 5 stored attempts, the user counts as blocked even
            // though a user id came back.
            var isUserBlocked = usedAttempts >= _accountLockoutThresholdTriesNum;
            if (userId != null && !isUserBlocked)
            {
                _variables.SetUserInfo(_loginName, _password, userId, _authenticationType);
            }
            else
            {
                // Only the start of the cleanup happens here and its result is not used. The
                // increment below runs at once, and its MERGE handles expired rows by itself.
                StartDeleteExpiredFailedLoginAttempts();
                // The returned count replaces the stored one, so the choice of message includes
                // this failure.
                usedAttempts = IncrementFailedLoginAttempts();

                if (usedAttempts >= _accountLockoutThresholdTriesNum) //when the number of the failed login attempts expires, the following message will be returned to user
                {
                    // There are separate message keys for one minute and for several minutes; both
                    // are formatted with the duration and the client IP.
                    if (_accountLockoutDurationMinutes == 1)
                    {
                        throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
                            _errorLookup.Lookup("Aras.Server.Core.AccountIsBlockedByIpAddressForMinuteException"), _accountLockoutDurationMinutes, _clientIp));
                    }
                    else
                    {
                        throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
                            _errorLookup.Lookup("Aras.Server.Core.AccountIsBlockedByIpAddressForMinutesException"), _accountLockoutDurationMinutes, _clientIp));
                    }
                }
                else
                {
                    // Below the threshold, the error names only the login, not the remaining
                    // tries.
                    throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
                        _errorLookup.Lookup("Aras.Server.Core.AuthenticationFailedException"), _loginName));
                }
            }
        }

        int IncrementFailedLoginAttempts()
        {
            InnovatorDatabase connection = GetConnection();

            // MERGE WITH (HOLDLOCK) stops concurrent failures for the same login and IP from both
            // inserting a row or losing an increment. A matched row restarts at 1 if it has
            // expired, or if the window start (EXPIRED_ON minus the duration) is earlier than the
            // user's LAST_LOGIN_DATE; otherwise it adds 1. Example: with duration 15 and expiry in
            // 5 minutes, the window began 10 minutes ago, so with no login since then 2 becomes 3.
            // Expiry is reset to now plus the duration, and OUTPUT returns the new count.
            string commandText = $@"declare @charLoginName char({128}) = @login_name;
								MERGE application.[LOCKEDUSER] WITH (HOLDLOCK) AS lu
								USING(SELECT @charLoginName AS LOGINNAME, @checkBlockedIp AS BLOCKEDIP) AS new_lu
									  ON lu.[LOGIN_NAME] = new_lu.LOGINNAME AND lu.[KEY] = new_lu.BLOCKEDIP
								WHEN MATCHED THEN
										UPDATE
												SET
													lu.[FAILED_ATTEMPTS] =
														CASE
															WHEN ([EXPIRED_ON] < @utcNow) OR 
																DATEADD(minute, @accountLockoutDurationMinutesNegative, [EXPIRED_ON]) < 
																	(SELECT [LAST_LOGIN_DATE] FROM innovator.[USER] WHERE [LOGIN_NAME] = @login_name)
															THEN 1
															ELSE lu.[FAILED_ATTEMPTS] + 1
														END,
													lu.[EXPIRED_ON]= DATEADD(minute, @accountLockoutDurationMinutes, @utcNow)
								WHEN NOT MATCHED THEN
									INSERT
									  (
											[LOGIN_NAME],
											[KEY],
											[FAILED_ATTEMPTS],
											[EXPIRED_ON]
									  )
									VALUES
									  (
											@charLoginName,
											@checkBlockedIp,
											1,
											DATEADD(minute, @accountLockoutDurationMinutes, @utcNow)
									  )
								OUTPUT inserted.[FAILED_ATTEMPTS];";

            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@login_name", InnovatorDataType.string_, _loginName },
                { "@checkBlockedIp", InnovatorDataType.string_, _clientIp },
                { "@accountLockoutDurationMinutesNegative", InnovatorDataType.integer_, -1 * _accountLockoutDurationMinutes },
                { "@accountLockoutDurationMinutes", InnovatorDataType.integer_, _accountLockoutDurationMinutes },
                // It's important to use UTC time zone to avoid issues with date setting on the server and client sides.
                // So the data should be stored, loaded and compared in UTC.
                { "@utcNow", InnovatorDataType.date_, DateTime.UtcNow }
            };

            int bannedUserFailedAttempt = 0;

            InnovatorDataSet ids = connection.ExecuteSelectCommand(commandText, parameters);
            // If no output row comes back, the count stays 0, which is below any allowed threshold
            // and so leads to the authentication-failed message.
            if (!ids.Eof)
            {
                bannedUserFailedAttempt = Convert.ToInt32(ids[0], CultureInfo.InvariantCulture);
            }
            return bannedUserFailedAttempt;
        }

        void StartDeleteExpiredFailedLoginAttempts()
        {
            var cmd = new DeleteExpiredLockedUsersCommand();
            var cmdInvoker = new ExclusiveDbCommandInvoker(_logger, "577377BC-CB30-4A1D-ACA2-94B1ED28AE47");
            cmdInvoker.ExecuteAsync(_db, cmd);
        }

        IInnovatorDataSet GetUserInfo()
        {
            InnovatorDatabase connection = GetConnection();

            // @key carries the client IP, the same value the MERGE stores in the KEY column, so
            // the lookup and the increment refer to the same login and IP pair.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@accessToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken },
                { "@logonEnabled", InnovatorDataType.boolean_, "1" },
                { "@loginName", InnovatorDataType.string_, _loginName },
                { "@hashedPassword", InnovatorDataType.string_, _password },
                { "@key", InnovatorDataType.string_, _clientIp },
                // It's important to use UTC time zone to avoid issues with date setting on the server and client sides.
                // So the data should be stored, loaded and compared in UTC.
                { "@utcNow", InnovatorDataType.date_, DateTime.UtcNow }
            };

            string procName = connection.QuoteName("ValidateUserByLogNameAndPasswordHashLockoutStrategy");
            // The command is disposed when the method returns, and the data set is handed back to
            // Validate.
            using (var command = connection.CreateCommand(procName, CommandType.StoredProcedure, parameters))
            {
                return InnovatorDatabase.ExecuteSelectCommand(command);
            }
        }

        InnovatorDatabase GetConnection()
        {
            // Throws InvalidOperationException here, before any query call can hit a null
            // connection.
            if (_db.InnDatabase == null)
            {
                throw new InvalidOperationException("db.InnDatabase property is null");
            }

            return _db.InnDatabase;
        }
    }
}
