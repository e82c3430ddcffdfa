/*
 * Resolves a named user message to an id and a text. GetInstance first queries USERMESSAGE by
 * name, taking the session-localized text and falling back to the default-language text. When no
 * row exists, it loads Messages/<name>.xml through the template loader and reads that file's id
 * and text elements. The cache key is the message name, and the dependency region covers
 * UserMessage items under a fixed id.
 */
namespace Aras.Server.Core {
    using System;
    using System.Collections;
    using System.Globalization;
    using Aras.IOME;

    using Microsoft.Extensions.Logging;

    [Serializable]
    internal class LookupMessageInfo : ICacheable {
        private const string RegionId = "B0C18D0B40434AD0BD50A0013B03D723";

        internal string Id { get; set; }
        internal string Message { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies() {
            return new CacheItemTypeRegion(new[] { "UserMessage" }, RegionId);
        }

        internal static ArrayList GetKey(string name) {
            ArrayList alkey = new ArrayList(3);
            alkey.Add("GetLookupMessage");
            alkey.Add(name);

            return alkey;
        }

        internal static LookupMessageInfo GetInstance(
            string name,
            IDatabase database,
            Server.Core.Abstractions.Internal.ITemplateLoader templateLoader,
            ISessionI18nContext sessionI18NContext,
            ILoggerFactory loggerFactory) {
           

            // Returns null when neither the database nor the template gives a message. A template
            // loading exception is logged and not rethrown, so that case also ends in null.
            LookupMessageInfo gottenMessage = GetUserMessageFromDatabase(name, database.InnDatabase, sessionI18NContext);
            var logger = loggerFactory.CreateLogger<LookupMessageInfo>();

            if (gottenMessage == null) {
                // For example, the name "X" reads the template "Messages/X.xml".
                string source = string.Concat("Messages/", name, ".xml");
                System.Xml.XmlDocument message = null;

                try {
                    message = templateLoader.GetTemplate(source);
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, "ErrorLookup: {MessageSourceFile}", source);
                } catch (Exception ex) {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, ex, "ErrorLookupFailure: {MessageSourceFile}", source);
                }

                if (message != null) {
                    var newVal = new LookupMessageInfo();
                    newVal.Id = BaseXml.GetNodeElement(message, "id");
                    newVal.Message = BaseXml.GetNodeElement(message, "text");
                    return newVal;
                }
            }

            return gottenMessage;
        }

        private static LookupMessageInfo GetUserMessageFromDatabase(string messageName, IInnovatorDatabase connection, ISessionI18nContext sessionI18NContext) {
            var realColumnName = I18NHelperStatic.GetRealColumnNm("text", sessionI18NContext);
            var defaultColumnName = I18NHelperStatic.GetDefaultColumnNm("text", sessionI18NContext);

            var labelColumn = connection.QuoteName(realColumnName);
            var defaultLabelColumn = connection.QuoteName(defaultColumnName);
            var selectClause = "id, ";
            // When the session's real text column equals the default column, it is selected once;
            // otherwise both columns are selected.
            selectClause += defaultColumnName == realColumnName ? defaultLabelColumn : (labelColumn + ", " + defaultLabelColumn);

            var sql = string.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1}{2} WHERE name = @name", selectClause, connection.GetTableName("USERMESSAGE"),
                    connection.GetIsolationLevelSqlHintsForCacheQueries());

            InnovatorDBCommandParameterCollection arParams = new InnovatorDBCommandParameterCollection();
            arParams.Add("@name", InnovatorDataType.string_, messageName);

            var dataSet = connection.ExecuteSelectCommand(sql, arParams);

            // Only the first row is read. A non-empty localized text is used first; otherwise the
            // default text is used, or an empty string when that is null. A found row therefore
            // always yields an object, even one with an empty message.
            if (!dataSet.Eof) {
                string message = dataSet[realColumnName, null]?.ToString();
                var id = dataSet.GetValue<string>("id") ?? string.Empty;
                if (!string.IsNullOrEmpty(message)) {
                    return new LookupMessageInfo() { Id = id, Message = message };
                }

                message = dataSet[defaultColumnName, null]?.ToString() ?? string.Empty;
                return new LookupMessageInfo() { Id = id, Message = message };
            }
            return null;
        }

        /// <summary>
        /// When Id is null, the fixed region id is returned instead, so the array never holds null.
        /// </summary>
        public string[] GetGuidsItemDependsOn() {
            return new[] { Id ?? RegionId };
        }
    }
}
