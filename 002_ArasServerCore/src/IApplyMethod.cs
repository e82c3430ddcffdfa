using System.Xml;

using Aras.IOM;
using Aras.Server.Core.Method.AccessControl;
using Aras.Server.Core.Method.Extensibility;

using ArasModules;

using ConversionManager;

namespace Aras.Server.Core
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
