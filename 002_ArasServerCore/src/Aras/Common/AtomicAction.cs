namespace Aras.Common
{
    /// <summary>
    /// The actions the distributed synchronizers serialize across server nodes. The name
    /// (ToString) is the variable the value is kept under.
    /// </summary>
    internal enum AtomicAction
    {
        CreatePrivateKey,
        CountLicenses,
    }
}
