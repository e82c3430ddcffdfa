using System;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.MassPromote
{
	/// <summary>
	/// Holds the lock of a mass promotion record while it is processed: the record is locked when
	/// the scope starts and unlocked when it ends, unless UpdateItem has already released it.
	/// Only the record's own lock, save and unlock run with the super user identity granted,
	/// never the work done inside the scope.
	/// </summary>
	internal sealed class MpoLockedItemScope : IDisposable
	{
		private readonly ISecurityPermissions _secPermissions;
		private readonly Item _item;
		private readonly bool _holdLockUntilDispose;
		private bool _lockedHere;

		/// <summary>
		/// A record that is already locked, by anyone, is being processed by another request:
		/// ItemIsAlreadyLockedException is thrown. With holdLockUntilDispose the lock stays through
		/// UpdateItem and is released when the scope ends; without it UpdateItem saves and unlocks
		/// in one step.
		/// </summary>
		internal MpoLockedItemScope(ISecurityPermissions secPermissions, Item item, bool holdLockUntilDispose)
		{
			_secPermissions = secPermissions;
			_item = item;
			_holdLockUntilDispose = holdLockUntilDispose;

			using (_secPermissions.GrantIdentity(SysIdentities.SuperUser))
			{
				var current = NewRecordItem("get");
				current.setAttribute("select", "locked_by_id");
				current = current.apply();
				var lockedById = current.isError() ? string.Empty : current.getProperty("locked_by_id", string.Empty);
				if (!string.IsNullOrEmpty(lockedById))
				{
					throw new ItemIsAlreadyLockedException(_item.getType());
				}

				var lockResult = NewRecordItem("lock").apply();
				if (lockResult.isError())
				{
					// Another request took the lock between the read and the lock.
					throw new ItemIsAlreadyLockedException(lockResult.getErrorString());
				}
				_lockedHere = true;
			}
		}

		/// <summary>
		/// Saves the status the caller set on the record; the lock is kept only when the scope
		/// holds it until it ends.
		/// </summary>
		internal void UpdateItem()
		{
			var update = NewRecordItem(_holdLockUntilDispose ? "update" : "edit");
			update.setAttribute("doGetItem", "0");
			foreach (var name in new[] { "status_error", "is_promoted" })
			{
				var value = _item.getProperty(name);
				if (value != null)
				{
					update.setProperty(name, value);
				}
			}

			Item result;
			using (_secPermissions.GrantIdentity(SysIdentities.SuperUser))
			{
				result = update.apply();
			}
			if (result.isError())
			{
				throw new InnovatorServerException(result.dom);
			}
			if (!_holdLockUntilDispose)
			{
				_lockedHere = false;
			}
		}

		public void Dispose()
		{
			if (!_lockedHere)
			{
				return;
			}
			_lockedHere = false;
			using (_secPermissions.GrantIdentity(SysIdentities.SuperUser))
			{
				NewRecordItem("unlock").apply();
			}
		}

		private Item NewRecordItem(string action)
		{
			var result = _item.getInnovator().newItem(_item.getType(), action);
			result.setID(_item.getID());
			return result;
		}
	}
}
