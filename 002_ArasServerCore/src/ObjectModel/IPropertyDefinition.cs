using System;

namespace Aras.Server.Core.Abstractions.Internal.ObjectModel
{
    /// <summary>
    /// Describes a property of an ItemObject: its name, value type and nullability, and creates
    /// the property itself.
    /// </summary>
    internal interface IPropertyDefinition
    {
        string Name { get; }

        Type PropertyType { get; }

        IProperty CreateProperty();
    }
}
