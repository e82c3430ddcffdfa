/*
 * Caches the loader's mapping and reloads the whole map whenever an unknown user id is requested.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl;
internal class UserIndexProvider : IUserIndexProvider
{
    private Dictionary<string, int> _userIdIndexCollection;
    private readonly IUserIndexLoader _loader;

    public UserIndexProvider(IUserIndexLoader loader)
    {
        _loader = loader;
    }

    public int? GetUserIndexById(string userId)
    {
        if (userId == null)
        {
            throw new ArgumentNullException(nameof(userId));
        }

        // A miss causes a reload, and a user missing from the database causes a reload, with its
        // synchronization call, on every request for that id.
        if (_userIdIndexCollection is null || !_userIdIndexCollection.ContainsKey(userId))
        {
            _userIdIndexCollection = _loader.GetUserMappingFromDb();
        }

        if (!_userIdIndexCollection.TryGetValue(userId, out var userIndex))
        {
            return null;
        }

        return userIndex;
    }
}
