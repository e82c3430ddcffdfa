/*
 * DecimalPropertyInfo is a serializable IntegerPropertyInfo that passes its descriptor unchanged
 * to that base.
 */
using System;

namespace Aras.Server.Core
{
    [Serializable]
    internal class DecimalPropertyInfo : IntegerPropertyInfo
    {
        public DecimalPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor)
        {
        }
    }
}
