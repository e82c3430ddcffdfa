/*
 * Keeps an identity list's last-activity time current, but only when a time check allows it.
 * Execute validates the request first, then asks the IsNowTimeToUpdate query with the stored
 * LastActivityTime and the current UTC time. Only when that query answers true does it run the
 * TryUpdate command. The Response carries whatever identity list info TryUpdate returned, or null
 * when no update was due.
 */
using System;

namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.Set
{
    internal class Command : ICommand<Request, Response>
    {
        public Command(
            Validate validate,
            Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate.Query isNowTimeToUpdateQuery,
            Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Command tryUpdateCommand)
        {
            _validate = validate;
            _isNowTimeToUpdateQuery = isNowTimeToUpdateQuery;
            _tryUpdateCommand = tryUpdateCommand;
        }

        private readonly Validate _validate;
        private readonly Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate.Query _isNowTimeToUpdateQuery;
        private readonly Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Command _tryUpdateCommand;

        /// <summary>
        /// Validation runs before anything else, so a bad request throws here and neither the query
        /// nor the update command is called.
        /// </summary>
        public Response Execute(Request request)
        {
            this._validate.Ask(request);

            // Stays null when the check says it is not yet time, so a null IdentityListInfo in the
            // Response means no update was attempted.
            IdentityListInfo identityListInfo = null;

            if (this.IsNowTimeToUpdate(request))
            {
                identityListInfo = this.TryUpdate(request);
            }

            return new Response(identityListInfo);
        }

        private bool IsNowTimeToUpdate(Request request)
        {
            // The current time is read as UTC at this call and passed in, so the query compares it
            // with the stored value rather than reading the clock itself.
            var isNowTimeToUpdateQueryResponse =
                this._isNowTimeToUpdateQuery.Ask(
                    new Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate.Request(request.IdentityListInfo.LastActivityTime, DateTime.UtcNow));

            return isNowTimeToUpdateQueryResponse.IsNowTimeToUpdate;
        }

        private IdentityListInfo TryUpdate(Request request)
        {
            var response = this._tryUpdateCommand.Execute(
                    new global::Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Request(request.IdentityListInfo));
            return response.IdentityListInfo;
        }
    }

    internal class Request
    {
        public Request(IdentityListInfo identityListInfo)
        {
            this.IdentityListInfo = identityListInfo;
        }

        public IdentityListInfo IdentityListInfo { get; }
    }

    internal class Response
    {
        public Response(IdentityListInfo identityListInfo)
        {
            this.IdentityListInfo = identityListInfo;
        }

        public IdentityListInfo IdentityListInfo { get; }
    }



    /// <summary>
    /// Checks in order: the request, then its IdentityListInfo, then a non-empty IdentityListId. It
    /// throws on the first failure and otherwise returns true, so Execute ignores the result.
    /// </summary>
    internal class Validate : IQuery<Request, bool>
    {
        public bool Ask(Request request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.IdentityListInfo == null)
            {
                throw new ArgumentException(
                    string.Format("Value cannot be null: {0}", nameof(request.IdentityListInfo)));
            }

            if (string.IsNullOrEmpty(request.IdentityListInfo.IdentityListId))
            {
                throw new ArgumentException(
                    string.Format("Value cannot be null or empty: {0}", nameof(request.IdentityListInfo.IdentityListId)));
            }

            return true;
        }
    }
}
