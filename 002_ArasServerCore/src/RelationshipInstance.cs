
/*
 * Captures the id and related_id columns of one IInnovatorDataSet row as read-only strings, read
 * once through GetValue<string> in the constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Data.Common;
using System.Web;
using Newtonsoft.Json;
using Aras.Server.Core.GetItem.QueryDataInfo;
using Aras.Server.Core.GetItem;
using Aras.Server.Core.QueryBuilder;
using System.Collections.Concurrent;
using Autofac;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class RelationshipInstance
    {
        internal string Id { get; }

        internal string RelatedId { get; }
        /// <summary>
        /// Later changes to rs do not alter the stored values.
        /// </summary>
        internal RelationshipInstance(IInnovatorDataSet rs)
        {
            Id = rs.GetValue<string>("id");
            RelatedId = rs.GetValue<string>("related_id");
        }
    }
}
