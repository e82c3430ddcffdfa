/*
 * PropertyInfoEvents gives each property type an OnCopy hook that returns a bool. The base class
 * returns true unless its PropertyInfo is federated. The foreign, global-version and multilingual
 * variants always return false, while ItemPropertyInfoEvents keeps the base rule.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class ForeignPropertyInfoEvents : PropertyInfoEvents
    {
        internal override bool OnCopy(OnPropertyCopyEventData copyEventData, ref string propertyNewValue)
        {
            return false;
        }
    }

    internal class GlobalVersionPropertyInfoEvents : PropertyInfoEvents
    {
        internal override bool OnCopy(OnPropertyCopyEventData copyEventData, ref string propertyNewValue)
        {
            return false;
        }
    }

    internal class ItemPropertyInfoEvents : PropertyInfoEvents
    {
    }

    internal class MultiLingualStringPropertyInfoEvents : PropertyInfoEvents
    {
        internal override bool OnCopy(OnPropertyCopyEventData copyEventData, ref string propertyNewValue)
        {
            return false;
        }
    }

    internal class PropertyInfoEvents
    {
        /// <summary>
        /// Subclasses built through this constructor have a null PropertyInfo, so the base OnCopy
        /// returns true for them.
        /// </summary>
        protected PropertyInfoEvents()
        {
        }

        public PropertyInfoEvents(PropertyInfo propertyInfo)
        {
            PropertyInfo = propertyInfo;
        }

        internal PropertyInfo PropertyInfo { get; }

        internal virtual bool OnCopy(OnPropertyCopyEventData copyEventData, ref string propertyNewValue)
        {
            // For example, a null PropertyInfo gives true, and a PropertyInfo with IsFederated set
            // gives false.
            return PropertyInfo == null || !PropertyInfo.IsFederated;
        }
    }
}
