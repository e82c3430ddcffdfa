using System.Collections.Generic;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core
{
	internal interface ITokenProtectedFunctions
	{
		string FunctionProtectionToken { get; }

		void CreateTokenProtectedFunction(IItemTypePermission permission);

		void DropTokenProtectedFunction(string functionName);

		void RegenerateTokenProtectedFunction(IItemTypePermission permission);

		void PerformInitialSqlModulesRebuild(IEnumerable<IItemTypePermission> itemTypePermissions);
	}

	/// <summary>
	/// Public counterpart that exposes only the token. The internal interface adds create, drop and
	/// regenerate.
	/// </summary>
	public interface ITokenProtectedFunctionsPublicAPI
	{
		string FunctionProtectionToken { get; }
	}
}
