/*
 * Stops a login with a PasswordExpiredException when the logged-on user's password is older than
 * the strictest age limit among that user's identities. It first dispatches two
 * DoesItemTypeHaveProperty actions and does nothing unless both the User and the Identity
 * properties exist. One query returns the smallest positive maximum_pwd_age and the password's age
 * in days. If the password has expired, the password policy variables and the current checkPolicy
 * method are loaded and carried by the exception.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;

namespace Aras.Server.Core.Authenticate
{
	using System.Globalization;
	using Aras.Mediator;
	using Aras.Server.Core.Abstractions.Internal;
	using Aras.Server.Core.DBClasses.Interfaces;
	using Aras.VisualBasic.CompilerServices;

	internal sealed class ExpirePasswordHandler : IActionHandler<ExpirePassword>
	{
		private readonly ITransactionManager _transactionManager;
		private readonly IPermissions _permissions;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
		private readonly IPasswordHashAlgorithmProvider _passwordHashAlgorithmProvider;
		private readonly IActionProcessor _actionProcessor;

		public ExpirePasswordHandler(
				ITransactionManager _transactionManager,
				IPermissions _permissions,
				ILogonUserInfo _logonUserInfo,
				ICacheInnovatorVariables _cacheInnovatorVariables,
				IPasswordHashAlgorithmProvider _passwordHashAlgorithmProvider,
				IActionProcessor _actionProcessor)
			{
			this._transactionManager = _transactionManager;
			this._permissions = _permissions;
			this._logonUserInfo = _logonUserInfo;
			this._cacheInnovatorVariables = _cacheInnovatorVariables;
			this._passwordHashAlgorithmProvider = _passwordHashAlgorithmProvider;
			this._actionProcessor = _actionProcessor;
		}

		public void Invoke(ExpirePassword action)
		{
			var inn = _transactionManager.InnovatorDatabase;
			// Both properties must exist, because the query reads those columns; otherwise the
			// whole check is skipped.
			if (_actionProcessor.Process(new DoesItemTypeHaveProperty("User", "pwd_is_set_on")) &&
				_actionProcessor.Process(new DoesItemTypeHaveProperty("Identity", "maximum_pwd_age")))
			{
				var identitiesListParameterName = string.Empty;
				var _il = _permissions.CurrentSecurityPermissions.IdentitiesList;
				// Fills identitiesListParameterName with the text placed inside IN ({0}), built
				// from the current identity list and the @idens_list parameter.
				inn.IsIdListStandard(ref _il, "@idens_list", ref identitiesListParameterName);
				// MIN over ages above zero picks the shortest limit that applies. DATEDIFF counts
				// days from the password set date, with created_on as the second argument to
				// sqlNull, up to the UTC time passed in.
				var query = string.Format(CultureInfo.InvariantCulture,
					"SELECT [pwd_is_set_on]," +
					"      (SELECT MIN([maximum_pwd_age]) FROM " + inn.GetTableName("IDENTITY") +
					"       WHERE [maximum_pwd_age]>@maximum_pwd_age AND [id] IN ({0})) as [max_pwd_age_value]," +
					"  DATEDIFF(d, " + inn.sqlNull() + "([pwd_is_set_on], [created_on]), @utcNow) [diff]" +
					" FROM " + inn.GetTableName("USER") +
					"WHERE [id]=@id", identitiesListParameterName);
				var parameters = new InnovatorDBCommandParameterCollection
				{
					{ "@id", InnovatorDataType.item_, _logonUserInfo.ArasUserId },
					{ "@maximum_pwd_age", InnovatorDataType.integer_, 0 },
					{ "@idens_list", InnovatorDataType.text_, _permissions.CurrentSecurityPermissions.IdentitiesList },
					{ "@utcNow", InnovatorDataType.date_, DateTime.UtcNow }
				};
				var ds = inn.ExecuteSelectCommand(query, parameters);
				var maxPwdAge = Conversions.ToInteger(ds["max_pwd_age_value", 0]);
				var diff = Conversions.ToInteger(ds["diff", 0]);
				// For example, a limit of 90 with 90 days elapsed throws, while 89 days does not.
				// A limit of 0 never expires the password.
				if (maxPwdAge > 0 && diff >= maxPwdAge)
				{
					var pwdMinSimbols = _cacheInnovatorVariables.GetVarInfo("User_pwd_symbols_min_number", null);
					var pwdMinNumber = _cacheInnovatorVariables.GetVarInfo("User_pwd_digits_min_number", null);
					var passwordPolicyList = new List<VarInfo>();
					if (pwdMinSimbols != null)
					{
						passwordPolicyList.Add(pwdMinSimbols);
					}

					if (pwdMinNumber != null)
					{
						passwordPolicyList.Add(pwdMinNumber);
					}

					MyMethodInfo pwdPolicyMethod = null;
					query = string.Format(CultureInfo.InvariantCulture, "SELECT [ID], [NAME], [METHOD_CODE] FROM {0} WHERE [NAME]=@name AND [IS_CURRENT]=@is_current", inn.GetTableName("Method"));
					// The collection is reused for the method lookup, so the four earlier
					// parameters are cleared first.
					parameters.Clear();
					parameters.Add("@is_current", InnovatorDataType.boolean_, "1");
					parameters.Add("@name", InnovatorDataType.string_, "User_pwd_checkPolicy");
					ds = inn.ExecuteSelectCommand(query, parameters);
					// Eof means no current User_pwd_checkPolicy method was found, and the
					// exception then receives null for it.
					if (!ds.Eof)
					{
						pwdPolicyMethod = new MyMethodInfo(ds.GetValue<string>(0) ?? string.Empty,
							ds.GetValue<string>(1) ?? string.Empty,
							ds.GetValue<string>(2) ?? string.Empty);
					}

					throw new PasswordExpiredException(_passwordHashAlgorithmProvider.GetPasswordHashAlgorithm(), passwordPolicyList.ToArray(), pwdPolicyMethod);
				}
			}
		}
	}
}
