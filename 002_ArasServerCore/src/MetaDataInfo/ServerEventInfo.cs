/*
 * Loads the server events attached to one source item from the SERVER_EVENT table and keeps them
 * as a cacheable list in SORT_ORDER order. GetInstance runs the query and builds one
 * ServerEventInfo per row. It returns an empty list when the id is empty or no rows match. Each
 * event can be rendered as an Item XML element. The list also reports its cache key, the item type
 * it depends on, and the ids it depends on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using static Aras.VisualBasic.CompilerServices.Conversions;

namespace Aras.Server.Core.MetaDataInfo;

[Serializable]
internal class ServerEventInfo
{
    /// <summary>
    /// Reads only the current row of rs; GetInstance advances the data set between calls.
    /// </summary>
    internal ServerEventInfo(IInnovatorDataSet rs)
    {
        Id = rs.GetValue<string>("id");
        IsRequired = ToBoolean(rs["is_required", false]);
        RelatedId = rs.GetValue<string>("related_id");
        ServerEventName = rs.GetValue<string>("server_event");
        SourceId = rs.GetValue<string>("source_id");

        string version = rs.GetValue<string>("event_version");

        if (string.Equals("version_1", version, System.StringComparison.Ordinal))
        {
            ServerEventVersion = ServerEventVersion.Version1;
        }
        else if (string.Equals("version_2", version, System.StringComparison.Ordinal))
        {
            ServerEventVersion = ServerEventVersion.Version2;
        }
        else
        {
            // Any event_version other than the two exact, case-sensitive values, including null,
            // throws here, so one bad row aborts GetInstance for the whole list.
            throw new System.NotSupportedException(version);
        }
    }

    internal string ServerEventName { get; }
    internal string SourceId { get; }
    internal string RelatedId { get; }
    internal string Id { get; }
    internal bool IsRequired { get; }
    internal ServerEventVersion ServerEventVersion { get; }

    internal XmlElement ToXml(XmlDocument doc)
    {
        XmlElement serverEvent = doc.CreateElement("Item");
        serverEvent.SetAttribute("server_event", this.ServerEventName);
        // Only four fields are written; IsRequired and the event version are not part of the XML.
        serverEvent.SetAttribute("_id", this.Id);
        serverEvent.SetAttribute("_related_id", this.RelatedId);
        serverEvent.SetAttribute("_source_id", this.SourceId);
        return serverEvent;
    }
}

[Serializable]
internal class ServerEventsList : ICacheable
{
    #region Constructors

    /// <summary>
    /// The field starts as an empty array, so the parameterless constructor yields a list with
    /// Count 0; the sized constructor replaces it.
    /// </summary>
    private readonly ServerEventInfo[] _list = [];

    /// <summary>
    /// Allocates length + 1 slots: GetInstance passes RowsNumber - 1, so 3 rows give new
    /// ServerEventsList(2) and an array of exactly 3.
    /// </summary>
    private ServerEventsList(int length) => _list = new ServerEventInfo[(length + 1)];

    private ServerEventsList() { }

    #endregion Constructors

    #region Properties

    internal ServerEventInfo this[int index] => _list[index];

    internal int Count => _list.Length;

    #endregion Properties

    internal static CacheItemTypeRegion GetItemTypeDependencies() => new(["Server Event"]);

    internal static ArrayList GetKey(string id) => ["GetServerEvents", id];

    internal static ServerEventsList GetInstance(string id, IInnovatorDatabase connection)
    {
        if (string.IsNullOrEmpty(id))
        {
            return new ServerEventsList();
        }

        string extraColumnsValue = null;
        InnovatorDBCommandParameterCollection dbParameters = [];
        // Schemas without IS_REQUIRED get constant columns instead, IS_REQUIRED 0 and
        // EVENT_VERSION "version_1", so every row parses as a non-required version 1 event. The
        // check looks only at IS_REQUIRED and assumes EVENT_VERSION exists exactly when it does.
        if (!connection.TableColumnExists("server_event", "IS_REQUIRED"))
        {
            extraColumnsValue = "@int_0 as IS_REQUIRED, @default_event_version as EVENT_VERSION";
            dbParameters.Add("@int_0", InnovatorDataType.integer_, 0);
            dbParameters.Add("@default_event_version", InnovatorDataType.string_, "version_1");
        }
        else
        {
            extraColumnsValue = "IS_REQUIRED, EVENT_VERSION";
        }

        // Only the id is bound as a parameter; extraColumnsValue is always one of the two fixed
        // strings above.
        string sql_statement = " SELECT ID, SOURCE_ID, RELATED_ID, SERVER_EVENT, " + extraColumnsValue + " FROM [SERVER_EVENT]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + " WHERE SOURCE_ID = @id  ORDER BY SORT_ORDER ";
        dbParameters.Add("@id", InnovatorDataType.item_, id);

        IInnovatorDataSet rs = connection.ExecuteSelectCommand(sql_statement, dbParameters);
        if (rs.RowsNumber == 0)
        {
            return new ServerEventsList();
        }

        var instance = new ServerEventsList(rs.RowsNumber - 1);
        for (int i = 0; i < rs.RowsNumber; i++)
        {
            instance._list[i] = new ServerEventInfo(rs);
            rs.MoveNext();
        }

        return instance;
    }

    internal ArrayList ToArrayList()
    {
        var objList = new ArrayList(_list.Length);
        XmlDocument doc = BaseXml.CreateNewXMLDocument();
        for (int i = 0; i < _list.Length; i++)
        {
            objList.Add(_list[i].ToXml(doc));
        }

        return objList;
    }

    public string[] GetGuidsItemDependsOn()
    {
        // Three ids are added per event, in id, related, source order; duplicates are kept.
        var guids = new List<string>(3 * _list.Length);
        for (int i = 0; i < _list.Length; i++)
        {
            ServerEventInfo event_info = _list[i];
            guids.Add(event_info.Id);
            guids.Add(event_info.RelatedId);
            guids.Add(event_info.SourceId);
        }

        return [.. guids];
    }
}
