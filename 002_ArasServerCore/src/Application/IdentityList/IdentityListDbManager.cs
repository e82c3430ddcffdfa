/*
 * Turns identity list strings into identity list ids through injected query and command objects.
 * SetIdentityList sends the raw list to the process query and stores the returned id as
 * CurrentIdentityListId. It then runs the clear-expired command. GetIdentityListId first converts
 * the list to a valid form and processes that instead; it does not change the stored id or clear
 * anything.
 */
using Aras.Server.Core.Application.IdentityList.Id;
using Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid;
using Aras.Server.Core.Application.IdentityList.ClearExpired;
using Aras.Server.Core.Application.IdentityList.Process;

namespace Aras.Server.Core.Application.IdentityList
{
    [CacheDependency(CacheSegmentType.Application, typeof(IdentityListInfoCacheable), "GetItemTypeDependencies")]
    internal class IdentityListDbManager : IIdentityListDbManager
    {
        private readonly Process.Query _processQuery;
        private readonly Command _clearExpiredCommand;
        private readonly Id.ConvertListToValid.Query _convertIdListToValidQuery;

        internal IdentityListDbManager(Process.Query processQuery, Command clearExpiredCommand, Id.ConvertListToValid.Query convertIdListToValidQuery)
        {
            _processQuery = processQuery;
            _clearExpiredCommand = clearExpiredCommand;
            _convertIdListToValidQuery = convertIdListToValidQuery;
        }

        public string CurrentIdentityListId { get; private set; }

        public void SetIdentityList(string identitiesList)
        {
            var listId = ProcessIdentityList(identitiesList);

            CurrentIdentityListId = listId; // save for the next DB query

            // Expired lists are cleared only after the new id is stored, so if the clear fails,
            // CurrentIdentityListId is already set.
            ClearExpiredIdentityLists();
        }

        public string GetIdentityListId(string identityList)
        {
            // Only this path converts the input first; SetIdentityList passes its string to the
            // process query unchanged.
            var validIdList = ConvertIdListToValid(identityList);
            return ProcessIdentityList(validIdList);
        }

        private string ProcessIdentityList(string identityList)
        {
            var response = _processQuery.Ask(new Process.Request(identityList));
            return response.IdentityListId;
        }

        private void ClearExpiredIdentityLists()
        {
            _clearExpiredCommand.Execute();
        }

        private string ConvertIdListToValid(string identityList)
        {
            var response = _convertIdListToValidQuery.Ask(new Id.ConvertListToValid.Request(identityList));
            return response.IdentityList;
        }
    }
}
