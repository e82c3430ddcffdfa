/*
 * Reads every MEMBER row once and indexes the rows two ways for cached membership lookups. Each
 * row becomes one MemberInfo with an optional start and end date. The same object is added to a
 * list keyed by source_id and to a list keyed by related_id. After loading, each list is replaced
 * by a read-only copy, and all member ids are kept for GetGuidsItemDependsOn.
 */
namespace Aras.Server.Core {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using Aras.IOME;
    using Microsoft.Data.SqlClient;

    internal class MemberInfo {
        public string Id { get; }
        public string SourceId { get; }
        public string RelatedId { get; }
        public DateTime? FromDate { get; }
        public DateTime? ToDate { get; }

        /// <summary>
        /// Compares the dates with the current UTC time, and both bounds are inclusive; a missing
        /// bound is open. Examples: FromDate tomorrow gives false, FromDate null with ToDate an
        /// hour ago gives false, and both dates null gives true.
        /// </summary>
        public bool IsActive {
            get {
                var now = DateTime.UtcNow;
                if (FromDate.HasValue && FromDate.Value > now) {
                    return false;
                }

                if (ToDate.HasValue) {
                    return ToDate.Value >= now;
                }

                return true;
            }
        }

        public MemberInfo(string id, string sourceId, string relatedId, DateTime? fromDate, DateTime? toDate) {
            Id = id;
            SourceId = sourceId;
            RelatedId = relatedId;
            FromDate = fromDate;
            ToDate = toDate;
        }
    }

    internal class MembersInfo : ICacheable {
        private readonly Dictionary<string, IList<MemberInfo>> _bySourceId;
        private readonly Dictionary<string, IList<MemberInfo>> _byRelatedId;
        private readonly string[] _idsToUpdate;

        public IDictionary<string, IList<MemberInfo>> BySourceId {
            get {
                return _bySourceId;
            }
        }

        public IDictionary<string, IList<MemberInfo>> ByRelatedId {
            get { return _byRelatedId; }
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies() {
            return new CacheItemTypeRegion(new[] { "Member" }, MembersCacheId);
        }

        private const string MembersCacheId = "3FBDFB5E0C9248EEA065D9771957B2CA";

        internal static ArrayList GetKey() {
            ArrayList key = new ArrayList { "MembersInfo", MembersCacheId };
            return key;
        }

        internal static MembersInfo GetInstance(InnovatorDatabase connection) {
            return new MembersInfo(connection);
        }

        public string[] GetGuidsItemDependsOn() {
            return _idsToUpdate;
        }

        /// <summary>
        /// The command runs on the connection's current connection and transaction, so the read
        /// takes part in any open transaction.
        /// </summary>
        private MembersInfo(InnovatorDatabase connection) {
            _bySourceId = new Dictionary<string, IList<MemberInfo>>();
            _byRelatedId = new Dictionary<string, IList<MemberInfo>>();

            var idsToUpdate = new List<string>();

            using (var cmd = new SqlCommand(
                "\r\nSELECT id, source_id, related_id, from_date, end_date\r\nFROM [MEMBER]" + connection.GetIsolationLevelSqlHintsForCacheQueries(),
                connection.CurrentConnection, connection.CurrentTransaction)) {
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        string id, sourceId, relatedId;
                        DateTime? fromDate, toDate;

                        // id, source_id and related_id are cast straight to string. from_date and
                        // end_date turn DBNull into null, and end_date becomes ToDate.
                        id = (string)reader["id"];
                        sourceId = (string)reader["source_id"];
                        relatedId = (string)reader["related_id"];
                        fromDate = reader["from_date"] is DBNull ? default(DateTime?) : (DateTime)reader["from_date"];
                        toDate = reader["end_date"] is DBNull ? default(DateTime?) : (DateTime)reader["end_date"];
                        var member = new MemberInfo(id, sourceId, relatedId, fromDate, toDate);


                        IList<MemberInfo> members;
                        // A list is created the first time a source id or related id is seen; the
                        // same MemberInfo instance is then added under both indexes.
                        if (!_bySourceId.TryGetValue(sourceId, out members)) {
                            _bySourceId[sourceId] = members = new List<MemberInfo>();
                        }
                        members.Add(member);

                        if (!_byRelatedId.TryGetValue(relatedId, out members)) {
                            _byRelatedId[relatedId] = members = new List<MemberInfo>();
                        }
                        members.Add(member);

                        idsToUpdate.Add(id);
                    }
                }
            }

            // Holds one id per row, in read order.
            _idsToUpdate = idsToUpdate.ToArray();

            // The keys are copied first because the loop assigns into the same dictionary. Each
            // list is replaced by a distinct, read-only copy, so callers of BySourceId and
            // ByRelatedId cannot add or remove members in the cached lists.
            foreach (var keyBySourceId in _bySourceId.Keys.ToList()) {
                _bySourceId[keyBySourceId] = ((List<MemberInfo>)_bySourceId[keyBySourceId]).Distinct().ToList().AsReadOnly();
            }

            foreach (var keyBySourceId in _byRelatedId.Keys.ToList()) {
                _byRelatedId[keyBySourceId] = ((List<MemberInfo>)_byRelatedId[keyBySourceId]).Distinct().ToList().AsReadOnly();
            }
        }

    }
}
