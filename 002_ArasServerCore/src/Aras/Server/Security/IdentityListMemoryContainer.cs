using Aras.Server.Core.Application.IdentityList;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

#pragma warning disable MA0016
namespace Aras.Server.Security
{
	/// <summary>
	/// Identity ids container. Identities id list can be changed by using methods <see cref="GrantIdentity"/>,
	/// <see cref="RevokeIdentity"/>, <see cref="SetIdentitiesList"/>.
	/// </summary>
	[Serializable]
	internal class IdentityListMemoryContainer : IIdentityIdsContainer
	{
		[NonSerialized] private readonly IdentitiesManager _identitiesManager;
		[NonSerialized] private readonly HashSet<string> _initialAliasIdentitiesIds;
		[NonSerialized] private readonly IReadOnlyCollection<string> _allIdentitiesIdsInitial;
		private readonly Dictionary<string, IdentityGrant> _identityGrantById;

		public IReadOnlyCollection<string> AliasIdentitiesList => _identitiesManager.AliasIdentitiesList;

		public IReadOnlyCollection<string> AllIdentitiesList
		{
			get
			{
				if (!_identityGrantById.Any())
				{
					return _identitiesManager.AllIdentitiesList;
				}
				var set = new HashSet<string>(_allIdentitiesIdsInitial);

				var keysToGrant = _identityGrantById.Keys.Where(k => _identityGrantById[k] == IdentityGrant.Granted);
				var keysToRevoke = _identityGrantById.Keys.Where(k => _identityGrantById[k] == IdentityGrant.Revoked);
				set.UnionWith(keysToGrant);
				set.ExceptWith(keysToRevoke);
				return new HashSet<string>(set);
			}
		}

		public string AliasIdentitiesSQLList => IdentitiesManager.ToSqlList(_identitiesManager.AliasIdentitiesList);

		public string AllIdentitiesSQLList => IdentitiesManager.ToSqlList(AllIdentitiesList);

		internal IdentityListMemoryContainer(IdentitiesManager identitiesManager)
		{
			_identitiesManager = identitiesManager;
			_initialAliasIdentitiesIds = new HashSet<string>(identitiesManager.AliasIdentitiesList);
			_allIdentitiesIdsInitial = new HashSet<string>(identitiesManager.AllIdentitiesIdsInitialList);
			_identityGrantById = new Dictionary<string, IdentityGrant>();
		}

		public void SetIdentitiesList(string[] identityIds)
		{
			if (identityIds == null)
			{
				return;
			}

			_identityGrantById.Clear();

			foreach (var id in identityIds.Except(_initialAliasIdentitiesIds))
			{
				ExchangeIdentityGrant(id, IdentityGrant.Revoked, IdentityGrant.Granted);
			}

			foreach (var id in _initialAliasIdentitiesIds.Except(identityIds))
			{
				ExchangeIdentityGrant(id, IdentityGrant.Granted, IdentityGrant.Revoked);
			}
		}

		/// <summary>
		/// Adds an additional element to identity container.
		/// If <paramref name="identity"/> is already contained in container, the result won't change.
		/// </summary>
		/// <param name="identity">Identity to be added</param>
		/// <returns><see langword="true"/> if identity has been added to container, <see langword="false"/> otherwise</returns>
		public bool GrantIdentityImplementation(Identity identity)
		{
			var id = identity.Id;
			return ExchangeIdentityGrant(id, IdentityGrant.Revoked, IdentityGrant.Granted);
		}

		/// <summary>
		/// Removes an additional element from identity container.
		/// If <paramref name="identity"/> is not present in current grants list or is already contained in initial container, the result won't change.
		/// </summary>
		/// <param name="identity">Identity to be removed</param>
		/// <returns><see langword="true"/> if identity has been removed, <see langword="false"/> otherwise</returns>
		public bool RevokeIdentityImplementation(Identity identity)
		{
			var id = identity.Id;
			if (_identitiesManager.AliasIdentitiesList.Contains(id))
			{
				return false;
			}

			return ExchangeIdentityGrant(id, IdentityGrant.Granted, IdentityGrant.Revoked);
		}

		/// <summary>
		/// Exchanges grant/revoke rule for identity by its id.
		/// </summary>
		/// <param name="id">
		/// Identity to be processed.
		/// </param>
		/// <param name="oldGrant">
		/// Identity's current grant, if container doesn't have this grant for identity - method will do nothing.
		/// Cannot equal <paramref name="newGrant"/>. (newGrant)
		/// </param>
		/// <param name="newGrant">
		/// Identity's new grant, cannot equal <paramref name="oldGrant"/>.
		/// </param>
		/// <returns><see langword="true"/> if identity grant was exchanged, <see langword="false"/> otherwise.</returns>
		private bool ExchangeIdentityGrant(string id, IdentityGrant oldGrant, IdentityGrant newGrant)
		{
			if (oldGrant == newGrant)
			{
				throw new InvalidOperationException();
			}
			bool initial = _allIdentitiesIdsInitial.Contains(id);
			var foundMutation = _identityGrantById.TryGetValue(id, out var current);
			if (foundMutation)
			{
				// correct value remains in container -> new mutation to initial state
				bool isUndoChangesMutation = initial && newGrant == IdentityGrant.Granted || !initial && newGrant == IdentityGrant.Revoked;
				if (current == oldGrant)
				{
					if (isUndoChangesMutation)
					{
						_identityGrantById.Remove(id);
					}
					else
					{
						_identityGrantById[id] = newGrant;
					}
					return true;
				}
			}
			else
			{
				if (initial && newGrant == IdentityGrant.Revoked || !initial && newGrant == IdentityGrant.Granted)
				{
					_identityGrantById.Add(id, newGrant);
					return true;
				}
			}
			return false;
		}

		public void GetState(out IReadOnlyCollection<string> idsInitial, out IReadOnlyDictionary<string, IdentityGrant> identityGrantById)
		{
			idsInitial = _identitiesManager.AllIdentitiesIdsInitialList.AsReadOnly();
			identityGrantById = _identityGrantById.ToDictionary(kv => kv.Key, kv => kv.Value);
		}

		public bool IdentityListHasId(params string[] ids)
		{
			return IdentitiesManager.IdentityListHasId(AllIdentitiesList, ids);
		}
	}
}
#pragma warning restore MA0016
