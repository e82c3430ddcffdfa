namespace Aras.IOM
{
    /// <summary>
    /// Whether a file link uses the vault's internal or its external address.
    /// </summary>
    public enum VaultUrlType
    {
        Internal,
        External
    }
}
