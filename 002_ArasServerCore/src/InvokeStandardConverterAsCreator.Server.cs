/*
 * Builds the SQL that picks conversion servers for a conversion task, pairing each server with the
 * login name of the user who created the task. Candidate servers must support the converter type
 * of the task's rule and are ordered by priority sort order. For file conversions, priority rows
 * are limited to the location record of the file's highest version. The internal-method entry
 * point passes straight through to the inherited handler.
 */
namespace Aras.Server.Core
{
    using System.Xml;
    using Microsoft.Extensions.Logging;
    using Aras.IOM;
    using Aras.IOM.OAuth;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.OAuth;

    internal class InvokeStandardConverterAsCreator:
        InvokeStandardConverter,
        IInternalMethod
    {
        public InvokeStandardConverterAsCreator(
            IDatabase database,
            IErrorLookup errorLookup,
            IInnovatorContext context,
            ILogonUserInfo logonUserInfo,
            IServerConnection serverConnection,
            IServerEnvironment serverEnvironment,
            ITokenProtectedFunctionsPublicAPI tokenProtectedFunctions,
            ILogger<InvokeStandardConverterAsCreator> logger,
            IDiscoveryDocumentProvider discoveryDocumentProvider,
            IAuthenticatorFactory authenticatorFactory)
            : base(
                  database,
                  errorLookup,
                  context,
                  logonUserInfo,
                  serverConnection,
                  serverEnvironment,
                  tokenProtectedFunctions,
                  logger,
                  discoveryDocumentProvider,
                  authenticatorFactory)
        {
        }

        protected override string GetConversionServerQuery(bool isFileConversion)
        {
            // The query expects @taskID and @secureToken parameters. When isFileConversion is
            // false, both conditional fragments are empty, so the LOCATED join is dropped and
            // priority matches on server ID alone. Each server row still needs a matching creator
            // row from the token-protected USER function, or it drops out of the inner join.
            return @"SELECT cserver.NAME NAME, cserver.id ID, cserver.URL URL, usr.LOGIN_NAME USERNAME FROM CONVERSIONSERVER cserver
INNER JOIN CONVERSIONTASK ctask ON ctask.id = @taskID
INNER JOIN CONVERSIONRULE crule ON crule.id = ctask.RULE_ID
INNER JOIN CONVERSIONSERVERCONVERTERTYPE cserverctype ON cserverctype.RELATED_ID = crule.CONVERTER_TYPE AND cserver.ID = cserverctype.SOURCE_ID
" +
                (isFileConversion
                    ?
@"INNER JOIN LOCATED filelocated ON filelocated.SOURCE_ID = ctask.FILE_ID AND filelocated.FILE_VERSION = (SELECT MAX(FILE_VERSION) FROM LOCATED WHERE SOURCE_ID = ctask.FILE_ID)"
                    : string.Empty) +
@"
INNER JOIN CONVERSIONSERVERPRIORITY cpriority ON " +
                (isFileConversion ? "cpriority.SOURCE_ID = filelocated.RELATED_ID AND " : string.Empty) +
                @"cserver.ID = cpriority.RELATED_ID
INNER JOIN [tokenprotected].[USER](@secureToken) usr ON usr.ID = ctask.CREATED_BY_ID
ORDER BY cpriority.SORT_ORDER"
            ;
        }

        #region IInternalMethod Members

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // The explicit interface member simply forwards all three arguments to the base
            // class's IInternalMethod_Main.
            this.IInternalMethod_Main(inDom, outDom, eventData);
        }
        #endregion
    }
}
