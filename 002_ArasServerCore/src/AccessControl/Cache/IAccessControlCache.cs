/*
 * Key-value cache; Add reports success as a bool.
 */
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.AccessControl.Cache
{
	internal interface IAccessControlCache
	{
		bool Add([NotNull] string key, [NotNull] object value);

		object Get([NotNull] string key);
	}
}
