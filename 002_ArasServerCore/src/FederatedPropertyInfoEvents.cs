namespace Aras.Server.Core
{
    internal class FederatedPropertyInfoEvents : PropertyInfoEvents
    {
        /// <summary>
        /// Ignores copyEventData and leaves propertyNewValue unchanged.
        /// </summary>
        internal override bool OnCopy(OnPropertyCopyEventData copyEventData, ref string propertyNewValue)
        {
            // return false to forbid to copy .virtual properties
            return false;
        }
    }
}
