/*
 * Passes when no user list is configured; otherwise the login name must exactly match, case
 * included, one of the semicolon-separated names.
 */
using System;
using System.Linq;

namespace Aras.Server.Licensing
{
    internal class NamedUserListRestriction : IRestriction
    {
        private readonly string _usersList;
        private readonly string _loginName;

        internal NamedUserListRestriction(string loginName, string usersList)
        {
            _usersList = usersList;
            _loginName = loginName;
        }

        public bool Complete()
        {
            if (string.IsNullOrEmpty(_usersList))
            {
                return true;
            }

            // Entries are not trimmed, so a space beside a semicolon becomes part of that name.
            return _usersList.Split(';').Contains(_loginName);
        }
    }
}
