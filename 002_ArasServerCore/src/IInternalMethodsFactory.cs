/*
 * Declares a lookup that returns an IInternalMethod for a given runtime Type.
 */
using System;

namespace Aras.Server.Core
{
    internal interface IInternalMethodsFactory
    {
        IInternalMethod GetMethodByType(Type methodType);
    }
}
