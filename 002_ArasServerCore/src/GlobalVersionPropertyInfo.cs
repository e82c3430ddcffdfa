namespace Aras.Server.Core
{
    /// <summary>
    /// Adds no members; the type identifies global_version properties. Their values are read and
    /// queried like unsigned big ints, and their events are GlobalVersionPropertyInfoEvents.
    /// </summary>
    [System.Serializable]
    internal class GlobalVersionPropertyInfo : PropertyInfo
    {
        public GlobalVersionPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor)
        {
        }
    }
}
