namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Response format type
  /// </summary>
  internal enum ResponseFormat
  {
    /// <summary>
    /// Selects the serialization of a configurator response.
    /// </summary>
    XML,
    JSON
  }
}
