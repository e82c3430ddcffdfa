namespace Aras.Server.Core
{
    /// <summary>
    /// How an item type (or identity, list, ...) is looked up in a cache: by id or by name.
    /// </summary>
    public enum CriteriaType
    {
        Id = 0,
        Name = 1
    }
}
