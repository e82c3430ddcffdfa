/*
 * Writes one row per logged system event into the SystemEventLog table. The constructor first
 * checks that the identity module maps the fixed super-user id to SysIdentities.SuperUser, and it
 * refuses to build otherwise, because every record is stamped with that id as creator and
 * modifier. CreateSystemLogRecord fills the descriptor's message template with the event, caller,
 * login, client address and session values. It then inserts the row through the transaction
 * manager.
 */
using System;
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;

namespace Aras.Server.Core
{
    internal class SystemEventLog : ISystemEventLog
    {
        #region Fields

        /// <summary>
        /// Written as both created_by_id and modified_by_id of every log row; the constructor
        /// verifies that it still resolves to the super-user identity.
        /// </summary>
        private const string SuperUserId = "AD30A6D8D3B642F5A2AFED1A4B02BEFA";

        private readonly IInnovatorContext _contextII;
        private readonly IInnovatorSession _session;
        private readonly ICacheItemType _cacheItemType;
        private readonly IGuidModule _guid;
        private readonly ITransactionManager _transactionManager;

        #endregion

        #region Constructors

        public SystemEventLog(IInnovatorContext contextII, IInnovatorSession session, IErrorLookup errorLookup, ICacheItemType cacheItemType, IIdentityModule identity, IGuidModule guid, ITransactionManager transactionManager)
        {
            _contextII = contextII;
            _session = session;
            _cacheItemType = cacheItemType;
            _guid = guid;
            _transactionManager = transactionManager;

            // Construction throws InvalidSuperUserIdException when the lookup returns any other
            // identity, so no instance can exist that stamps rows with a mismatched user id.
            if (SysIdentities.SuperUser != identity.GetIdentityIdByUserId(SuperUserId))
            {
                throw ServerExceptionFactory.Create(errorLookup, typeof(InvalidSuperUserIdException));
            }
        }

        #endregion

        #region ISystemEventLog implementation

        private string TransformLogMessage(string template, string eventType, string methodName, string loginName, string comment)
        {
            // A null or empty template falls back to the bare comment, so the stored text is just
            // the caller's comment.
            if (string.IsNullOrEmpty(template))
            {
                template = "%comment%";
            }

            // A missing client address becomes an empty string, so the %ip_address% placeholder is
            // removed rather than passed a null replacement.
            string clientIPAddress = _contextII.ClientIPAddress ?? string.Empty;
            string sessionId = _session.SessionID;

            // Placeholders are replaced in this order, with %comment% last, so placeholder text
            // inside the comment is not expanded; e.g. '%login_name% ran %method_name%: %comment%'
            // with 'admin', 'Save' and 'ok' gives 'admin ran Save: ok'.
            template = Regex.Replace(template, "%method_name%", methodName);
            template = Regex.Replace(template, "%login_name%", loginName);
            template = Regex.Replace(template, "%event_type%", eventType);
            template = Regex.Replace(template, "%ip_address%", clientIPAddress);
            template = Regex.Replace(template, "%session_id%", sessionId);
            template = Regex.Replace(template, "%comment%", comment);

            return template;
        }

        public void CreateSystemLogRecord(SystemEventLogDescriptor descriptor, EventSpecificData eventType, string methodName, string loginName, string comment)
        {
            // The expanded text overwrites the comment parameter, so @comment_text below stores
            // the formatted message, not the raw comment.
            comment = TransformLogMessage(
                descriptor.LogMessage,
                eventType.ToString(),
                methodName,
                loginName,
                comment
            );

            // The item type lookup is used here only to supply the default permission id for the
            // new row.
            ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, "SystemEventLog");
            // The same new id fills both id and config_id, so each log row is its own
            // configuration.
            string id = _guid.NewId();
            InnovatorDBCommandParameterCollection pars = new InnovatorDBCommandParameterCollection
            {
                {"@id", InnovatorDataType.item_, id},
                {"@config_id", InnovatorDataType.item_, id},
                {"@created_on", InnovatorDataType.date_, DateTime.UtcNow},
                {"@created_by_id", InnovatorDataType.item_, SuperUserId},
                {"@modified_on", InnovatorDataType.date_, DateTime.UtcNow},
                {"@modified_by_id", InnovatorDataType.item_, SuperUserId},
                {"@permission_id", InnovatorDataType.item_, itemTypeInfo.DefaultPermissionId},
                {"@event_type", InnovatorDataType.string_, eventType.ToString()},
                {"@method_name", InnovatorDataType.string_, methodName},
                {"@login_name", InnovatorDataType.string_, loginName},
                {"@ip_address", InnovatorDataType.string_, _contextII.ClientIPAddress},
                {"@session_id", InnovatorDataType.string_, _session.ArasSessionId},
                {"@comment_text", InnovatorDataType.string_, comment}
            };
            // The insert goes through ExecuteInSeparateTransaction with the prepared parameters
            // rather than using a database handle from the caller.
            _transactionManager.ExecuteInSeparateTransaction((db) => db.InsertOneRowParametrized("SystemEventLog", pars));
        }

        #endregion
    }
}
