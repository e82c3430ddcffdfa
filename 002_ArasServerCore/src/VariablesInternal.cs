/*
 * Holds per-session variables and the logon steps for a user. License type and key are read from
 * the server config only after the framework license is validated. Logon runs in stages:
 * ValidateAndSetUserInfo calls GetUserInfo, which runs a stored procedure matching login name and
 * hashed password. SetUserInfo then stores the user in the shared logon info, loads permissions
 * and requires at least one identity. Lockout settings are read from the Variable table.
 * GetCurrentUserId writes the stored user id into a SOAP response.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Core.SoapActions;
using Aras.VisualBasic.CompilerServices;

#endregion

namespace Aras.Server.Core
{
    internal class VariablesInternal : IVariables
    {
        internal const string SystemVariablePermissionId = "B36FAB005F204DCC8BE883FACFE7A6D2";
        public const string CreatePrivateKeyVarId = "83447EB305B4F753B0CB01A281B7754A";
        public const string CountLicensesVarId = "240291675754464CB9E0288C17D8A02B";
        private readonly IDatabase _database;
        private readonly IInnovatorContext _context;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        private readonly ICacheIdentity _cacheIdentity;
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly IFrameworkLicense _frameworkLicense;
        private readonly ITransactionManager _transactionManager;
        private readonly ISecurityPermissions _secPermissions;
        private readonly Aras.Server.Security.IPermissionsProvider _securityPermissionsProvider;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;

        public VariablesInternal(IInnovatorContext context
                               , IDatabase db
                               , ILogonUserInfo logonUserInfo
                               , ITokenProtectedFunctions tokenProtectedFunctions
                               , ICacheIdentity cacheIdentity
                               , IInnovatorServerConfig serverConfig
                               , IFrameworkLicense frameworkLicense
                               , ITransactionManager transactionManager
                               , ISecurityPermissions secPermissions
                               , Aras.Server.Security.IPermissionsProvider securityPermissionsProvider
                               , ISoapActionNameTransformer soapActionNameTransformer)
        {
            _context = context;
            _database = db;
            _logonUserInfo = logonUserInfo;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _cacheIdentity = cacheIdentity;
            _serverConfig = serverConfig;
            _frameworkLicense = frameworkLicense;
            _transactionManager = transactionManager;
            _secPermissions = secPermissions;
            _securityPermissionsProvider = securityPermissionsProvider;
            _soapActionNameTransformer = soapActionNameTransformer;
            SessionVariables = new Dictionary<string, object>();
        }

        /// <summary>
        /// A plain dictionary created empty for each instance.
        /// </summary>
        public Dictionary<string, object> SessionVariables { get; }

        public Enums.LicenseType GetLicenseType()
        {
            _frameworkLicense.Validate();
            var type = _serverConfig.GetLicenseConfig().Type;
            // Only "Verified", in any letter case, gives Verified. Every other value, including
            // null or empty, gives Unlimited.
            if (string.Equals(type, "Verified", StringComparison.OrdinalIgnoreCase))
            {
                return Enums.LicenseType.Verified;
            }

            return Enums.LicenseType.Unlimited;
        }

        public string GetFrameworkLicenseKey()
        {
            // The license is validated before the key is read from the config.
            _frameworkLicense.Validate();
            return _serverConfig.GetLicenseConfig().Key;
        }

        /// <summary>
        /// Validate and set user info in the session variable, it will set the user id, user name, user password and authenticate type
        /// </summary>
        /// <param name="loginName"></param>
        /// <param name="password"></param>
        /// <param name="authenticationType"></param>
        /// <returns></returns>
        public bool ValidateAndSetUserInfo(string loginName, string password, string authenticationType)
        {
            var result = false;
            // Null login or password return false without querying, but empty strings still run
            // the query.
            if ((loginName == null) || (password == null))
            {
                return result;
            }
            var rs = GetUserInfo(loginName, password);
            // A null or empty result means no matching enabled user. Otherwise the id from the
            // first row is stored.
            if ((rs != null) && (!rs.Eof))
            {
                SetUserInfo(loginName, password, rs.GetValue<string>("id"), authenticationType);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Set the user info in the session variable, it will set the user id, user name, user password and authenticate type
        /// </summary>
        /// <param name="loginName"></param>
        /// <param name="password"></param>
        /// <param name="arasUserId"></param>
        /// <param name="authenticateType"></param>
        public void SetUserInfo(string loginName, string password, string arasUserId, string authenticateType)
        {
            // The id must be set before permissions are loaded, because SetPermissions is handed
            // this same value.
            _logonUserInfo.ArasUserId = arasUserId;

            _securityPermissionsProvider.SetPermissions(
                _transactionManager.InnovatorDatabase,
                _logonUserInfo.ArasUserId);

            _logonUserInfo.ArasUser = loginName;
            _logonUserInfo.ArasUserPassword = password;
            _logonUserInfo.ArasAuthenticationType = authenticateType; //set for backward compatibility

            _logonUserInfo.ArasDataBaseName = _database.Id; // set proper database information
            // The identity list is filled by the permission load above. If it is empty, open
            // transactions are rolled back and logon fails with an exception. The user fields set
            // earlier stay in the logon info.
            if (_secPermissions.CurrentUserIdentitiesList.Count == 0)
            {
                _transactionManager.RollbackTransactions();
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, loginName + " does not belong to any Identity");
            }
        }

        /// <summary>
        /// Get AccountLockoutDuration_minutes and AccountLockoutThreshold_triesNum from DB.
        /// </summary>
        /// <param name="thresholdTriesNumber"></param> 
        /// <param name="durationMinutes"></param>
        internal void GetAccountLockoutParamsFromDb(ref int thresholdTriesNumber, ref int durationMinutes)
        {
            var db = _transactionManager.InnovatorDatabase;
            // ORDER BY NAME places AccountLockoutDuration_minutes before
            // AccountLockoutThreshold_triesNum, because D sorts before T. The loop below relies on
            // that order when it assigns rows by index.
            var sqlRequest = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT [VALUE] FROM {0} WHERE [NAME] = @str_AccountLockoutDuration_minutes OR [NAME] = @str_AccountLockoutThreshold_triesNum ORDER BY NAME",
                db.GetTableName("Variable"));

            var arguments = new InnovatorDBCommandParameterCollection
            {
                {
                    "@str_AccountLockoutDuration_minutes",
                    InnovatorDataType.string_,
                    "AccountLockoutDuration_minutes"
                },
                {
                    "@str_AccountLockoutThreshold_triesNum",
                    InnovatorDataType.string_,
                    "AccountLockoutThreshold_triesNum"
                }
            };

            var rs = db.ExecuteSelectCommand(sqlRequest, arguments);

            // Reads the first column of the current row. Any conversion failure, such as a null or
            // non-numeric value, gives -1.
            int GetIntOrDefault()
            {
                try
                {
                    return Conversions.ToInteger(rs[0, -1]);
                }
                catch
                {
                    return -1;
                }
            }

            // With no rows, both ref values keep what the caller passed in; rows after the second
            // are ignored.
            var i = 0;
            while (!rs.Eof)
            {
                if (i == 0)
                {
                    // first row -> AccountLockoutDuration_minutes
                    durationMinutes = GetIntOrDefault();
                }

                if (i == 1)
                {
                    // second row -> AccountLockoutThreshold_triesNum
                    thresholdTriesNumber = GetIntOrDefault();
                }

                i++;
                rs.MoveNext();
            }
        }

        private IInnovatorDataSet IVariables_GetUserInfo(string loginName, string password)
        {
            if ((loginName == null) || (password == null))
            {
                return null;
            }
            var db = _transactionManager.InnovatorDatabase;
            // The password is passed unchanged as the hashed password. The function protection
            // token and an enabled-logon flag of "1" go with it, so only enabled users can match.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@accessToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken },
                { "@logonEnabled", InnovatorDataType.boolean_, "1" },
                { "@loginName", InnovatorDataType.string_, loginName },
                { "@hashedPassword", InnovatorDataType.string_, password },
            };

            // The procedure name is quoted by the database before it is used as a stored-procedure
            // command.
            var functionName = db.QuoteName("ValidateUserByLoginNameAndHashedPassword");
            using (var command = db.CreateCommand(functionName, CommandType.StoredProcedure, parameters))
            {
                // The command is disposed when this block exits, after the select has run.
                return InnovatorDatabase.ExecuteSelectCommand(command);
            }
        }

        public IInnovatorDataSet GetUserInfo(string loginName, string password)
        {
            return IVariables_GetUserInfo(loginName, password);
        }

        public void GetCurrentUserId(XmlDocument responseDom)
        {
            // The reply uses the user id stored in the logon info and the decoded SOAPACTION
            // header.
            Soap.MakeResponseMessage(responseDom, _logonUserInfo.ArasUserId, _context.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }
    }
}
