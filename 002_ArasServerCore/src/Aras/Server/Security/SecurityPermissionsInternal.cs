using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Application.IdentityList;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

#pragma warning disable MA0016
namespace Aras.Server.Security
{
	/// <summary>
	/// Innovator server permissions
	/// </summary>
	[SuppressMessage("Code Quality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
	internal class SecurityPermissionsInternal : ISecurityPermissions
	{
		private readonly IPermissionsProvider _permissionsProvider;
		private readonly IGetIdentityListDb _identityListDbContainer;

		/// <summary>
		/// This is resolved on every access and never cached, so each member sees whatever the
		/// provider returns at that moment.
		/// </summary>
		private Permissions Permissions => _permissionsProvider.GetPermissions();

		/// <summary>Returns a comma separated list of the user identities and their aliases,
		/// enclosed in each in single quotes that can be embedded directly into a SQL statement.</summary>
		public string AliasIdentitiesList => Permissions.AliasIdentitiesList;

		/// <summary>Returns a comma separated list of ALL the user identities
		/// enclosed in each in single quotes that can be embedded directly into a SQL statement.</summary>
		public string IdentitiesList => Permissions.IdentitiesList;

		/// <summary>Returns DB identifier of identity referring to a determinated list of identities.
		/// Function is used to get ALTERNATED_TO_ID value for identity. </summary>
		public string IdentityListId => _identityListDbContainer.GetIdentityListId(IdentitiesList);

		public IReadOnlyCollection<string> CurrentUserIdentitiesList => Permissions.IdentityIdsContainer.AllIdentitiesList;

		/// <summary>
		/// When this is false, the other members throw, because they all dereference Permissions.
		/// </summary>
		public bool IsDefined => Permissions != null;

		public SecurityPermissionsInternal(IPermissionsProvider permissionsProvider, IGetIdentityListDb identityListDbContainer)
		{
			_permissionsProvider = permissionsProvider;
			_identityListDbContainer = identityListDbContainer;
		}

		public IDisposable GrantIdentity(string identityId)
		{
			var identity = Identity.GetById(identityId);
			return GrantIdentity(identity);
		}

		public IDisposable GrantIdentity(Identity identity)
		{
			// The change happens as soon as the scope is built. Disposing it undoes the change, so
			// it belongs in a using block.
			return new MutatedIdentityScope(Permissions.IdentityIdsContainer, identity, true);
		}

		public IDisposable RevokeIdentity(Identity identity)
		{
			return new MutatedIdentityScope(Permissions.IdentityIdsContainer, identity, false);
		}

		/// <summary>
		/// Adds an additional element to identity container for the lifetime of <see cref="MutatedIdentityScope"/>
		/// If <paramref name="identity"/> is already contained in container, the result won't change.
		/// The identity will be revoked on scope disposal.
		/// </summary>
		/// <remarks>Must be executed on existing <see cref="Permissions.Current"/></remarks>
		/// <param name="identity">Identity to be added</param>
		/// <returns><see cref="MutatedIdentityScope"/>that revokes identity on exit.</returns>
		private sealed class MutatedIdentityScope : IDisposable
		{
			/// <summary>
			/// This is true only when the constructor actually changed the container. Granting an
			/// identity that is already present therefore leaves it in place on dispose.
			/// </summary>
			private readonly bool _isMutated;
			private readonly bool _isElevated;
			private readonly Identity _identity;
			private readonly IIdentityIdsContainer _identityIdsContainer;

			internal MutatedIdentityScope(IIdentityIdsContainer identityIdsContainer, Identity identity, bool isElevating)
			{
				_identityIdsContainer = identityIdsContainer ?? throw new ArgumentNullException(nameof(identityIdsContainer), "Identity container cannot be null");
				_identity = identity ?? throw new ArgumentNullException(nameof(identity), "Identity cannot be null");
				_isElevated = isElevating;
				_isMutated = MutateIdentityScope(isElevating);
			}

			private bool MutateIdentityScope(bool elevate)
			{
				return elevate
					? _identityIdsContainer.GrantIdentityImplementation(_identity)
					: _identityIdsContainer.RevokeIdentityImplementation(_identity);
			}

			public void Dispose()
			{
				if (_isMutated)
				{
					// The opposite operation undoes the change. For a grant this is a revoke,
					// which alias identities refuse.
					MutateIdentityScope(!_isElevated);
				}
			}
		}

		public void ThrowErrorIfNotSuperUser(IErrorLookup errorLookup, string operation, bool adminOk)
		{
			bool isErrorThrowNeeded = false;

			string adminErrorMessage = string.Empty;

			// With adminOk, Administrators is enough. Without it, only Super User passes.
			if (adminOk)
			{
				if (!UserHasRootOrAdminIdentity())
				{
					isErrorThrowNeeded = true;
					adminErrorMessage = errorLookup.Lookup("not_root_or_admin_error", operation);
				}
			}
			else
			{
				if (!UserHasRootIdentity())
				{
					isErrorThrowNeeded = true;
					adminErrorMessage = errorLookup.Lookup("not_root_error", operation);
				}
			}

			if (isErrorThrowNeeded)
			{
				throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, adminErrorMessage);
			}			
		}

		/// <summary>
		/// Check if 'Super User' included in identities list.
		/// </summary>
		/// <returns><see langword="true"/> if 'Super User' included in identities list, <see langword="false"/> otherwise</returns>
		public bool UserHasRootIdentity()
		{
			return IdentityListHasId(SysIdentities.SuperUser);
		}

		/// <summary>
		/// Check if 'Administrators' group included in identities list.
		/// </summary>
		/// <returns><see langword="true"/> if 'Administrators' included in identities list, <see langword="false"/> otherwise</returns>
		public bool UserHasAdminIdentity()
		{
			return IdentityListHasId(SysIdentities.Administrators);
		}

		/// <summary>
		/// Check if 'Super User' or 'Administrators' group included in identities list.
		/// </summary>
		/// <returns>
		/// <see langword="true"/> if 'Super User' or 'Administrators' included in identities list, <see langword="false"/> otherwise
		/// </returns>
		public bool UserHasRootOrAdminIdentity()
		{
			return IdentityListHasId(SysIdentities.SuperUser, SysIdentities.Administrators);
		}

		/// <summary>
		/// Check if any of <paramref name="ids"/> included in identities list.
		/// </summary>
		/// <returns><see langword="true"/> if any of the ids included in identities list, <see langword="false"/> otherwise</returns>
		public bool IdentityListHasId(params string[] ids)
		{
			return Permissions.IdentityIdsContainer.IdentityListHasId(ids);
		}

		/// <summary>
		/// Check if any of <paramref name="ids"/> is in the given <paramref name="identityList"/>.
		/// </summary>
		public bool IdentityListHasId(IReadOnlyCollection<string> identityList, params string[] ids)
		{
			return IdentitiesManager.IdentityListHasId(identityList, ids);
		}

		/// <summary>
		/// Check if <paramref name="identityList"/> contains espected identity(s).
		/// </summary>
		/// <param name="identityList"> String representation of identity list.</param>
		/// <param name="ids"> List of identity ids. </param>
		/// <returns><see langword="true"/> if current identity list contains any of the ids, <see langword="false"/> otherwise</returns>
		public bool IdentitySQLListHasId(string identityList, params string[] ids)
		{
			if (identityList == null)
			{
				throw new ArgumentNullException(nameof(identityList));
			}
			if (ids == null)
			{
				throw new ArgumentNullException(nameof(ids));
			}

			// This is a plain substring search of the SQL list text, and no ids are parsed out. An
			// empty ids array gives false.
			return ids.Any(identityList.Contains);
		}

		public (IReadOnlyCollection<string> identities, IReadOnlyDictionary<string, IdentityGrant> grants) GetState()
		{
			Permissions.IdentityIdsContainer.GetState(out var initial, out var mutations);
			return (initial, mutations);
		}

		public void SetIdentitiesList(IEnumerable<string> identityIds)
		{
			// A null identityIds throws from ToArray before the container is reached.
			Permissions.IdentityIdsContainer.SetIdentitiesList(identityIds.ToArray());
		}

		public string[] GetIsAliasIdentitiesList()
		{
			// The array is a copy, so changing it does not affect the container.
			return Permissions.IdentityIdsContainer.AliasIdentitiesList.ToArray();
		}
	}
}
#pragma warning restore MA0016
