/*
 * Does nothing: setting a list has no effect, and both the current list id and any looked-up id
 * come back as null.
 */
namespace Aras.Server.Core.Application.IdentityList
{
    internal class EmptyIdentityListDbManager : IIdentityListDbManager
    {
        public void SetIdentityList(string identitiesList)
        {
            // Functionality is not supported.
        }

        public string CurrentIdentityListId => null;

        public string GetIdentityListId(string identitiesList)
        {
            return null;
        }
    }
}
