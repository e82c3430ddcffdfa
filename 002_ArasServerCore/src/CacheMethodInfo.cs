/*
 * Caches one Method item row. GetInstance reads the row by id, with the connection's cache-query
 * hints, and CreateFromReader turns it into a snapshot that holds a checksum of the code and a
 * time stamp in the session's time zone. ToXml writes that snapshot out as an Item element whose
 * text is the method code. The entry depends only on its own id and is tied to the Method item
 * type; TreatWarningsAsErrors is its only settable member.
 */
using Aras.IOME;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    [Serializable]
    public class CacheMethodInfo : ICacheable
    {
        /// <summary>
        /// The time stamp is already a local-time string for the session that built this object;
        /// only ToXml reads it.
        /// </summary>
        private readonly string _dateTimeStamp;


        internal CacheMethodInfo(string id, string name, string dateTimeStamp, string methodType, string methodCode, string executionAllowedTo, string version = null)
        {
            Id = id;
            Name = name;
            _dateTimeStamp = dateTimeStamp;
            MethodType = methodType;
            MethodCode = methodCode;
            ExecutionAllowedTo = executionAllowedTo;
            Version = version;
            // The checksum is taken once from MethodCode at construction. CreateFromReader passes
            // an empty string in place of null code.
            CheckSum = MethodCode.HashString16();
            // The match is ordinal and case-sensitive, so "internal" in lower case is not treated
            // as an internal method.
            IsInternalMethod = string.Equals(MethodType, "Internal", StringComparison.Ordinal);
        }

        internal bool TreatWarningsAsErrors { get; set; }
        internal string Id { get; }
        internal string Name { get; }
        internal string MethodType { get; }
        internal string MethodCode { get; }
        internal string CheckSum { get; }
        internal string ExecutionAllowedTo { get; }
        internal string Version { get; }
        internal bool IsInternalMethod { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new List<string> { "Method" });
        }

        internal static ArrayList GetKey(string methodId)
        {
            // The key pairs a fixed tag with the method id, so each method gets its own cache
            // entry.
            return new ArrayList(3) { "GetMethodFromCache", methodId };
        }

        internal static CacheMethodInfo GetInstance(string methodId, IInnovatorDatabase connection,
            ISessionI18nContext sessionI18NContext)
        {
            var sql = @"SELECT id, name, method_type, method_code, modified_on, created_on, execution_allowed_to, major_rev, generation FROM [Method]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"WHERE id = @id ";
            // The id is passed as a command parameter and is not spliced into the SQL text.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, methodId }
            };
            var rs = connection.ExecuteSelectCommand(sql, parameters);
            CacheMethodInfo result = null;
            // Returns null when no row matches; otherwise only the current row is read.
            if (!rs.Eof)
            {
                result = CreateFromReader(rs, sessionI18NContext);
            }

            return result;
        }

        private static CacheMethodInfo CreateFromReader(Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet rs, ISessionI18nContext sessionI18NContext)
        {
            var id = rs.GetValue<string>("id");
            var name = rs.GetValue<string>("name");
            var executionAllowedTo = rs.GetValue<string>("execution_allowed_to");
            var methodType = rs.GetValue<string>("method_type");
            var methodCode = rs.GetValue<string>("method_code") ?? string.Empty;
            // The time falls back from modified_on to created_on and then to the current UTC time
            // before it is converted to the session's time zone. For example, a method that was
            // never modified shows its creation time.
            var dateTimeStamp =
                Aras.I18NUtils.DateTimeConverter.ToLocalString(sessionI18NContext.GetTimeZone(),
                    Conversions.ToDate(rs["modified_on", rs["created_on", DateTime.UtcNow]]));
            // Joins major_rev and generation with no separator: "A" and 3 give "A3". When both are
            // null the result is an empty string, not null, so ToXml still writes a version
            // attribute.
            var version = rs["major_rev", null] + (rs["generation", null]?.ToString());
            return new CacheMethodInfo(id, name, dateTimeStamp, methodType, methodCode, executionAllowedTo, version);
        }

        /// <summary>
        /// A null value leaves the attribute out entirely instead of writing it empty.
        /// </summary>
        private static void AddAttribute(XmlElement elem, string name, string value)
        {
            if (value != null)
            {
                elem.SetAttribute(name, value);
            }
        }

        internal XmlElement ToXml(XmlDocument doc)
        {
            var element = doc.CreateElement("Item");
            AddAttribute(element, "id", Id);
            AddAttribute(element, "name", Name);
            AddAttribute(element, "datetimestamp", _dateTimeStamp);
            AddAttribute(element, "method_type", MethodType);
            AddAttribute(element, "checksum", CheckSum);
            AddAttribute(element, "execution_allowed_to", ExecutionAllowedTo);
            AddAttribute(element, "version", Version);
            // InnerText stores the code as escaped text, so any markup in it is not parsed as XML.
            element.InnerText = MethodCode;
            return element;
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new[] { Id };
        }
    }
}
