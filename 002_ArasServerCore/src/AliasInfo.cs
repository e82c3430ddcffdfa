/*
 * Holds one alias row that links a source id to a related id, with an optional validity window.
 */
using System;

namespace Aras.Server.Core;

internal class AliasInfo
{
    public string Id { get; }
    public string SourceId { get; }
    public string RelatedId { get; }
    public DateTime? FromDate { get; }
    public DateTime? ToDate { get; }

    public bool IsActive
    {
        get
        {
            var utcNow = DateTime.UtcNow;
            // A null bound is open, and both bounds are inclusive: a FromDate equal to the current
            // UTC time counts as active.
            return (!FromDate.HasValue || FromDate.Value <= utcNow)
                   && (!ToDate.HasValue || ToDate.Value >= utcNow);
        }
    }

    public AliasInfo(string id, string sourceId, string relatedId, DateTime? fromDate, DateTime? toDate)
    {
        Id = id;
        SourceId = sourceId;
        RelatedId = relatedId;
        FromDate = fromDate;
        ToDate = toDate;
    }
}
