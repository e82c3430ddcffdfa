/*
 * Result of the Get query: each property name mapped to its found type ids, or to null when none
 * were found.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get
{
    internal class Response
    {
        public Response(Dictionary<string, List<string>> propertiesWithDataSourceInfo)
        {
            PropertiesWithDataSourceInfo = propertiesWithDataSourceInfo;
        }

        public Dictionary<string, List<string>> PropertiesWithDataSourceInfo { get; }
    }
}
