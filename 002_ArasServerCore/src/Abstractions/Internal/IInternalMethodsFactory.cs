/*
 * Resolves an IInternalMethod either by generic type or by type name.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IInternalMethodsFactory
    {
        IInternalMethod GetMethodByType<T>() where T : IInternalMethod;
        IInternalMethod GetMethodByTypeName(string method);
    }
}
