/*
 * An identified, named constant whose value is read and written untyped as object, with ValueType
 * exposing the value's Type.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    public interface INamedConstant
    {
        string Id { get; set; }
        string Name { get; set; }

        Type ValueType { get; }

        object GetValue();
        void SetValue(object value);
    }
}
