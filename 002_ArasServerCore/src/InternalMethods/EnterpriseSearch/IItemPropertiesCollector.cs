/*
 * Declares turning one data set row into a property name to value map for the given typed
 * properties; the current-item properties query calls it once per item ID.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IItemPropertiesCollector
    {
        IReadOnlyDictionary<string, object> CollectItemProperties(
            IEnumerable<KeyValuePair<string, Type>> currentItemProperties,
            IInnovatorDataSet dataSet);
    }
}
