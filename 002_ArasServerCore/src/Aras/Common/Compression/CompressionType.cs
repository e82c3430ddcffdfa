namespace Aras.Common.Compression
{
  /// <summary>
  /// Indicates compression algorithm to use
  /// </summary>
  public enum CompressionType
  {
    /// <summary>
    /// gzip compression
    /// </summary>
    gzip,

    /// <summary>
    /// deflate compression
    /// </summary>
    deflate,

    /// <summary>
    /// no compression
    /// </summary>
    none
  }
}
