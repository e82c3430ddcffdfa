using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
  /// <summary>
  /// interface for ApplyMethod module.
  /// </summary>
  internal interface IApplyMethod
  {
    /// <summary>Wrapper of method ApplyMethodImplementation with transaction and security errors handling</summary>
    /// <param name="inDom">Input document, which cotains client request</param>
    /// <param name="outDom">Output document, which based on calling specific stored method on inDom</param>
    void Apply(XmlDocument inDom, XmlDocument outDom);

    /// <summary>Needed for security_permission defining and run-as user switching functionality</summary>
    void ApplyMethodInternal(XmlDocument inDom, XmlDocument outDom);
  }
}
