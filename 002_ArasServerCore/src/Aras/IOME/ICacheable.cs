namespace Aras.IOME
{
    /// <summary>
    /// An object kept in the item cache: it names the ids of the items it was built from, and a
    /// change to any of them removes it from the cache.
    /// </summary>
    public interface ICacheable
    {
        string[] GetGuidsItemDependsOn();
    }
}
