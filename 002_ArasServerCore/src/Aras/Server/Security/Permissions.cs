using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Application.IdentityList;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Xml.Serialization;

#pragma warning disable MA0016
namespace Aras.Server.Security
{
	/// <summary>
	/// Innovator permissions
	/// </summary>
	[Serializable]
	public class Permissions
	{
		/// <summary>
		/// Grant and revoke calls change this container, so the change is seen by everything that
		/// shares this Permissions instance.
		/// </summary>
		internal IIdentityIdsContainer IdentityIdsContainer { get; }

		internal Permissions(IIdentityIdsContainer identityIdsContainer)
		{
			IdentityIdsContainer = identityIdsContainer;
		}

		/// <summary>Returns a comma separated list of the user identities and their aliases,
		/// enclosed in each in single quotes that can be embedded directly into a SQL statement.</summary>
		public string AliasIdentitiesList => IdentityIdsContainer.AliasIdentitiesSQLList;

		/// <summary>Returns a comma separated list of ALL the user identities
		/// enclosed in each in single quotes that can be embedded directly into a SQL statement.</summary>
		public string IdentitiesList => IdentityIdsContainer.AllIdentitiesSQLList;

		/// <summary>
		/// This is static and shared by the whole process. Configure must run before any static
		/// member below, which all read the current HttpContext.
		/// </summary>
		private static IHttpContextAccessor _contextAccessor;

		internal static void Configure(IHttpContextAccessor contextAccessor)
		{
			_contextAccessor = contextAccessor;
		}

		/// <summary>This is a singleton accessor for the current thread</summary>
		[Obsolete("Obsolete since 14.0. Use CallContext.Permissions instead.", false)]
		public static Permissions Current
		{
			get
			{
				// This works only inside an HTTP request. Outside one, HttpContext is null.
				return _contextAccessor.HttpContext.RequestServices.GetRequiredService<IPermissionsProvider>().GetPermissions();
			}
		}

		/// <summary>
		/// Gets identities ids that current identity would automatically get when it would be created (created_by_id for example)
		/// <para/> e.g. Administrator would inherit Common Group this way.
		/// </summary>
		/// <param name="innovatorDatabase"></param>
		/// <param name="identityIds">Identities that ancestor collection would be built from.</param>
		/// <returns>Array of identities.</returns>
		[Obsolete("Obsolete since 14.0. Use CallContext.Permissions.GetAncestorIdentityIds instead.", false)]
		public static string[] GetAncestorIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds)
		{
			// The database is only checked for null. Lookups go through the cached identities.
			if (innovatorDatabase == null)
			{
				throw new ArgumentNullException(nameof(innovatorDatabase));
			}
			// GetService returns null when ICacheIdentity is not registered, unlike
			// GetRequiredService used by Current.
			var collectionProvider = new IdentityCollectionProvider(_contextAccessor.HttpContext.RequestServices.GetService<ICacheIdentity>());
			return collectionProvider.GetAncestorIdentityIdsImplementation(identityIds).ToArray();
		}

		/// <summary>
		/// Gets identities ids that current identity would automatically create when it would be created (can_read for example)
		/// <para/> e.g. Common Group would create Administrator this way.
		/// </summary>
		/// <param name="innovatorDatabase"></param>
		/// <param name="identityIds">Identities that descendant collection would be built from.</param>
		/// <returns>Array of identities.</returns>
		[Obsolete("Obsolete since 14.0. Use CallContext.Permissions.GetDescendantIdentityIds instead.", false)]
		public static string[] GetDescendantIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds)
		{
			if (innovatorDatabase == null)
			{
				throw new ArgumentNullException(nameof(innovatorDatabase));
			}
			var collectionProvider = new IdentityCollectionProvider(_contextAccessor.HttpContext.RequestServices.GetService<ICacheIdentity>());
			return collectionProvider.GetDescendantIdentityIdsImplementation(identityIds).ToArray();
		}

		/// <summary>Returns a comma separated list enclosed in single quotes ready for insertion into sql statements</summary>
		[Obsolete("Obsolete since 14.0. Use CallContext.Permissions.GetIdentitiesList instead.", false)]
		public static string GetIdentitiesList(IInnovatorDatabase innovatorDatabase, string userId)
		{
			var service = _contextAccessor.HttpContext.RequestServices;
			var cacheIdentity = service.GetService<ICacheIdentity>();
			// This builds a fresh list for userId, so grants and revokes made on the current
			// request's container are not reflected.
			return IdentitiesManager.Create(innovatorDatabase, cacheIdentity, userId).AllIdentitiesSqlList;
		}

		/// <summary>
		/// Adds an additional element to identity container.
		/// If <paramref name="identity"/> is already contained in container, the result won't change.
		/// </summary>
		/// <remarks>Must be executed on existing <see cref="Permissions.Current"/></remarks>
		/// <param name="identity">Identity to be added</param>
		/// <returns><see langword="true"/> if identity has been added to container, <see langword="false"/> otherwise</returns>
		[Obsolete("Obsolete since 14.0. Use CallContext.Permissions.GrantIdentity instead.", false)]
		public static bool GrantIdentity(Identity identity)
		{
			if (identity == null)
			{
				throw new ArgumentNullException(nameof(identity));
			}

			// The grant stays on the current request's container until it is revoked. No scope
			// undoes it here.
			return Current.IdentityIdsContainer.GrantIdentityImplementation(identity);
		}

		/// <summary>
		/// Removes an additional element from identity container.
		/// If <paramref name="identity"/> is not present in current grants list or is already contained in initial container, the result won't change.
		/// </summary>
		/// <param name="identity">Identity to be removed</param>
		/// <remarks>Must be executed on existing <see cref="Permissions.Current"/></remarks>
		/// <returns><see langword="true"/> if identity has been removed, <see langword="false"/> otherwise</returns>
		[Obsolete("Obsolete since 14.0. Use CallContext.Permissions.RevokeIdentity instead.", false)]
		public static bool RevokeIdentity(Identity identity)
		{
			if (identity == null)
			{
				throw new ArgumentNullException(nameof(identity));
			}

			// Alias identities are refused by the container.
			return Current.IdentityIdsContainer.RevokeIdentityImplementation(identity);
		}
	}
}
#pragma warning restore MA0016
