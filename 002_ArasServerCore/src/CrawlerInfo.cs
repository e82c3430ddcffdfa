/*
 * Holds one crawler row copied from a SQL data reader into four read-only strings: id, type,
 * parameters and agent.
 */
namespace Aras.Server.Core
{
    using System;
    using Microsoft.Data.SqlClient;

    internal class CrawlerInfo
    {
        /// <summary>
        /// Each DBNull column becomes an empty string, so these properties are never null after
        /// construction.
        /// </summary>
        public CrawlerInfo(SqlDataReader rs)
        {
            // NOTE: Calling DbDataReader.Item method directly is about 5% faster, than using GetString() methods.
            Id = (rs["ID"] is DBNull) ? string.Empty : (string)rs["ID"];
            Type = (rs["CRAWLER_TYPE"] is DBNull) ? string.Empty : (string)rs["CRAWLER_TYPE"];
            Params = (rs["CRAWLER_PARAMETERS"] is DBNull) ? string.Empty : (string)rs["CRAWLER_PARAMETERS"];
            AgentId = (rs["CRAWLER_AGENT"] is DBNull) ? string.Empty : (string)rs["CRAWLER_AGENT"];
        }

        public string Id { get; }
        public string Type { get; }
        public string Params { get; }
        public string AgentId { get; }
    }
}
