namespace Aras.IOM
{
    /// <summary>
    /// The kind of file link that getFileUrl builds.
    /// </summary>
    public enum UrlType
    {
        None,
        Secure,
        SecurityToken
    }
}
