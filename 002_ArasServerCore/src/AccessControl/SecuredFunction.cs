using System.Globalization;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl
{
	/// <summary>
	/// Represents metadata of a secured user-defined function which is stored in DB.
	/// </summary>
	internal class SecuredFunction
	{
		/// <summary>
		/// Placeholder {0} is the sanitized function name and {1} the body, which must be a single
		/// table expression. The parameter list here must match the arguments passed on every call.
		/// </summary>
		private const string SecuredFunctionTemplate =
@"FUNCTION [secured].{0}
(
	@type VARCHAR(32),
	@identity_list VARCHAR(MAX),
	@identity_list_id CHAR(32),
	@cur_user_id CHAR(32),
	@perms_having_can_get NVARCHAR(MAX),
	@env_attrs XML
)
RETURNS TABLE
AS
RETURN
(
	{1}
)";

		/// <summary>
		///	There are security configuration settings <see cref="Aras.Server.Security.SecurityConfigurationSettings"/>
		/// which affect on how queries for permission calculation are constructed.
		/// Functions which are stored in DB are cached in <see cref="SandboxPerInnovatorInstanceState.AcFunctionsMap"/>.
		/// We need to keep different function versions for different configuration values.
		/// <see cref="Aras.Server.Security.SecurityConfigurationSettings.Version"/> describes that values.
		///
		/// InstanceData is concatenation of prefix secured. table name and <see cref="Aras.Server.Security.SecurityConfigurationSettings.Version"/> value.
		/// </summary>
		public SecuredFunction(string instanceData, string functionBody)
		{
			InstanceData = instanceData;
			FunctionBody = functionBody;
		}

		public string InstanceData { get; }
		public string FunctionBody { get; }

		public string ToSql()
		{
			// InstanceData carries the configuration version, so each settings version maps to a
			// separate DB object name. It is passed through GetSafeDbObjectName before being
			// spliced into SQL text.
			var functionName = SqlQueryHelper.GetSafeDbObjectName(InstanceData);
			// Invariant culture keeps the generated SQL independent of the server locale.
			return string.Format(CultureInfo.InvariantCulture, SecuredFunctionTemplate, functionName, FunctionBody);
		}
	}
}
