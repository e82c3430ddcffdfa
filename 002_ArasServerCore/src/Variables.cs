/*
 * Exposes per-session user and license values by delegating to injected services: user ids and
 * login name come from the logon info, the client IP from the request context, and license type
 * and framework key from an internal variables service. Nothing is cached here, so each call reads
 * its service anew.
 */
using System;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;
using IVariables = Aras.Server.Core.Abstractions.IVariables;

namespace Aras.Server.Core {
	/// <contentlist>
	///   <content address="CallContext.Variables" name="Variables Property" />
	///   <content address="property:Aras.Server.Core.Variables.InnDatabase" name="InnDatabase Property" />
	///   <content address="M:Aras.Server.Core.Variables.GetUserID" name="GetUserID Method" />
	///   <content address="M:Aras.Server.Core.Variables.GetAuthUserID" name="GetAuthUserID Method" />
	///   <content address="M:Aras.Server.Core.Variables.GetLoginName" name="GetLoginName Method" />
	///   <content address="M:Aras.Server.Core.Variables.GetUserIPAddr" name="GetUserIPAddr Method" />
	///   <content address="M:Aras.Server.Core.Variables.GetLicenseType" name="GetLicenseType Method" />
	/// </contentlist>
	public class Variables : CCProxy, IVariables {
#pragma warning disable RCS3031 // Magic number used.
		public const string CreatePrivateKeyVarId = "83447EB305B4F753B0CB01A281B7754A";
		public const string CountLicensesVarId = "240291675754464CB9E0288C17D8A02B";
#pragma warning restore RCS3031 // Magic number used.
		private readonly IInnovatorContext _contextII;
		private readonly IDatabase _database;
		private readonly ILogonUserInfo _logonUserInfo;
		/// <summary>
		/// Fully qualified because the IVariables alias above names the public interface this class
		/// implements; this field is the internal service that answers license queries.
		/// </summary>
		private readonly Aras.Server.Core.Abstractions.Internal.IVariables _variables;
		private readonly IFrameworkLicense _frameworkLicense;

		internal Variables(IInnovatorContext contextII, IDatabase database, ILogonUserInfo logonUserInfo, Aras.Server.Core.Abstractions.Internal.IVariables variables,
			IFrameworkLicense frameworkLicense) {
			_contextII = contextII;
			_database = database;
			_logonUserInfo = logonUserInfo;
			_variables = variables;
			_frameworkLicense = frameworkLicense;
		}

		/// <deprecated cref="InnovatorDatabase" />
		[Obsolete("Obsolete since 11.0 SP3. Do not use in core. Use CallContext.DB.InnDatabase instead.", true)]
		public InnovatorDatabase InnDatabase {
			// Reads through to the database service on each access; the obsolete attribute with
			// true makes any compiled use an error.
			get {
				return _database.InnDatabase;
			}
		}

		public string GetUserID() {
			return _logonUserInfo.ArasUserId;
		}

		public string GetAuthUserID() {
			return _logonUserInfo.ArasAuthUserId;
		}

		public string GetLoginName() {
			return _logonUserInfo.ArasUser;
		}

		//returns user ip address
		public string GetUserIPAddr() {
			// Taken from the request context, not from the logon info used by the user getters.
			return _contextII.ClientIPAddress;
		}

		public Enums.LicenseType GetLicenseType() {
			// Validation runs first on each call, so the type is read only after it returns.
			_frameworkLicense.Validate();
			return _variables.GetLicenseType();
		}

		/// <summary>
		/// This function returns Innovator framework license key
		/// </summary>
		/// <returns>Framework license private key</returns>
		public string GetFrameworkLicenseKey() {
			// Unlike GetLicenseType, no framework license validation precedes this read.
			return _variables.GetFrameworkLicenseKey();
		}
	}
}
