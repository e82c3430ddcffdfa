/*
 * Reads and writes identity lists in the database; reads map a list string to an id.
 */
namespace Aras.Server.Core.Application.IdentityList
{
	internal interface IGetIdentityListDb
	{
		string CurrentIdentityListId { get; }

		string GetIdentityListId(string identitiesList);
	}

	internal interface ISetIdentityListDb
	{
		void SetIdentityList(string identitiesList);
	}
}
