using Aras.Server.Core.Application.IdentityList.CreateIfNotExists;
using Aras.Server.Core.Application.IdentityList.Get;
using Aras.Server.Security;

namespace Aras.Server.Core.Application.IdentityList
{
    /// <summary>
    /// Empty object for cases with turn off IdentityList DB registry
    /// </summary>
    internal class EmptyIdentityListDbContainer : IIdentityListDbContainer
    {
        /// <summary>
        /// No-op implementation: setting a list stores nothing and every id lookup returns null.
        /// </summary>
        public void SetIdentityList(string identitiesList)
        {
        }

        public string CurrentIdentityListId => null;

        public string GetIdentityListId(string identitiesList) => null;
    }
}
