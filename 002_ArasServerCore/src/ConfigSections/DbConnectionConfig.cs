/*
 * Builds an immutable description of one database connection from the attributes of a
 * configuration element. XmlElement.GetAttribute returns an empty string for an absent attribute,
 * so missing string settings come out empty rather than null. Create applies the defaults: the id
 * falls back to the database name and the timeout to 300.
 */
using System.Xml;

namespace Aras.Server.Core.ConfigSections
{
    sealed internal class DbConnectionConfig
    {
        private const int DefaultConnectTimeout = 300;

        public string Id { get; init; }
        public bool IsDebug { get; init; }
        public string Database { get; init; }
        public string Server { get; init; }
        public string Type { get; init; }
        public string IsolationLevel { get; init; }
        public bool IsFipsMode { get; init; }
        public bool ReadOnlyEnabled { get; init; }

        /// <summary>
        /// This initializer also supplies the value for instances made with an object initializer
        /// that omits ConnectTimeout.
        /// </summary>
        public int ConnectTimeout { get; init; } = DefaultConnectTimeout;

        public string RegularUserId { get; init; }
        public string RegularConnectionString { get; init; }
        public string RegularUserPassword { get; init; }

        public string PrivilegedUserId { get; init; }
        public string PrivilegedUserPassword { get; init; }
        public string PrivilegedConnectionString { get; init; }

        public XmlElement DbConnectionNode { get; init; }

        public static DbConnectionConfig Create(XmlElement dbConnectionNode)
        {
            var id = dbConnectionNode.GetAttribute("id");
            var database = dbConnectionNode.GetAttribute("database");

            // A missing or empty id takes the database name, so two elements without ids for the
            // same database get the same id.
            if (string.IsNullOrEmpty(id))
            {
                id = database;
            }

            var fipsMode = dbConnectionNode.GetAttribute("fipsMode");
            // XmlConvert.ToBoolean accepts "true", "false", "1" and "0" and throws FormatException
            // on other non-empty text. Only an empty or absent attribute gives false without
            // parsing.
            var isFipsMode = !string.IsNullOrEmpty(fipsMode) && XmlConvert.ToBoolean(fipsMode);
            // A missing or non-integer connect_timeout falls back to 300; any integer, including 0
            // or a negative one, is kept as given.
            var isConnectTimeoutTypeValid = int.TryParse(dbConnectionNode.GetAttribute("connect_timeout"), out var connectTimeout);
            var readOnlyEnabled = dbConnectionNode.GetAttribute("enable_readonly");

            // Unlike fipsMode and enable_readonly, debug must be exactly "true": "1" or "True"
            // leave IsDebug false.
            return new DbConnectionConfig
            {
                Id = id,
                IsDebug = dbConnectionNode.GetAttribute("debug") == "true",
                Database = database,
                Server = dbConnectionNode.GetAttribute("server"),
                Type = dbConnectionNode.GetAttribute("dbType"),
                IsolationLevel = dbConnectionNode.GetAttribute("isolation_level"),
                IsFipsMode = isFipsMode,
                ConnectTimeout = isConnectTimeoutTypeValid ? connectTimeout : DefaultConnectTimeout,
                RegularUserId = dbConnectionNode.GetAttribute("regular_uid"),
                RegularUserPassword = dbConnectionNode.GetAttribute("regular_pwd"),
                RegularConnectionString = dbConnectionNode.GetAttribute("regular_connection_string"),
                PrivilegedUserId = dbConnectionNode.GetAttribute("dbo_uid"),
                PrivilegedUserPassword = dbConnectionNode.GetAttribute("dbo_pwd"),
                PrivilegedConnectionString = dbConnectionNode.GetAttribute("dbo_connection_string"),
                ReadOnlyEnabled = !string.IsNullOrEmpty(readOnlyEnabled) && XmlConvert.ToBoolean(readOnlyEnabled),
                DbConnectionNode = dbConnectionNode
            };
        }
    }
}
