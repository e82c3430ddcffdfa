/*
 * Contract for setting an identity list and resolving identity list ids.
 */
namespace Aras.Server.Core.Application.IdentityList
{

    internal interface IIdentityListDbManager
    {
        void SetIdentityList(string identitiesList);

        string CurrentIdentityListId { get; }

        string GetIdentityListId(string identitiesList);
    }
}
