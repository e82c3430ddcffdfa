/*
 * Contract each factory found by the loader implements to build a method.
 */
namespace Aras.Server.Core.External.Methods
{
    internal interface IMethodFactory
    {
        IInternalMethod Create(ExternalMethodsFactoryHelper helper);
    }
}
