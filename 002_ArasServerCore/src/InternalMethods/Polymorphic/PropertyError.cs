/*
 * None is 0, so an unset value of this type reads as None.
 */
namespace Aras.Server.Core.InternalMethods.Polymorphic
{
    internal enum PropertyError
    {
        None,
        NotCommon,
        TypeUnsupported,
        FederatedUnsupported
    }
}
