/*
 * Looks up a user's numeric index in a mapping kept by the instance. It reloads the whole mapping
 * from the loader on first use or whenever an id is not found.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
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
            
            // A miss triggers a full reload, including the loader's synchronization, on every call
            // for an id that stays unknown; the result is then null.
            if (_userIdIndexCollection == null || !_userIdIndexCollection.ContainsKey(userId))
            {
                _userIdIndexCollection = _loader.GetUserMappingFromDb();
            }
            
            if(!_userIdIndexCollection.TryGetValue(userId, out var index))
                return null;

            return index;
        }
    }
}
