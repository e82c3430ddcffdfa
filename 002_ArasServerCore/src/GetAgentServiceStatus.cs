using System;
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
///   Obsolete server method that is no longer supported.
/// </summary>
[Obsolete("The Server Method is no longer needed. Server method should be removed")]
internal class GetAgentServiceStatus : IInternalMethod
{
  /// <inheritdoc />
  void IInternalMethod.Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    // Always throws, so any event still bound to this method fails.
    throw new NotSupportedException("The method is no longer supported as implementation of Agent Service was changed.");
  }
}
