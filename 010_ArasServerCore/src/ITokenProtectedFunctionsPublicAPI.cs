/*
 * Declares one read-only string token that implementers must expose.
 */
namespace Aras.Server.Core;

public interface ITokenProtectedFunctionsPublicAPI
{
  string FunctionProtectionToken { get; }
}
