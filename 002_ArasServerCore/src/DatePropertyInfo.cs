/*
 * DatePropertyInfo is a serializable PropertyInfo that adds nothing beyond the base descriptor
 * constructor.
 */
using System;

namespace Aras.Server.Core
{
    [Serializable]
    internal class DatePropertyInfo : PropertyInfo
    {
        internal DatePropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor)
        {
        }
    }
}
