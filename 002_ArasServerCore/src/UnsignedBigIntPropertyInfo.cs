namespace Aras.Server.Core
{
    /// <summary>
    /// Adds no members; the type identifies unsigned big int (ubigint) properties, whose values are
    /// read as ulong.
    /// </summary>
    [System.Serializable]
    internal class UnsignedBigIntPropertyInfo : PropertyInfo
    {
        public UnsignedBigIntPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor)
        {
        }
    }
}
