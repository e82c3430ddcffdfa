/*
 * One sort key parsed from order-by text: property, order word or empty, and nested keys.
 */
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal class OrderBySegment
    {
        public string PropertyName { get; set; }
        public string Order { get; set; }
        public IList<OrderBySegment> InternalSegments { get; set; }
    }
}
