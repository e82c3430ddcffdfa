using System;
using System.Collections.Generic;

namespace Aras.Server.Core.Abstractions.Internal.ObjectModel
{
    /// <summary>
    /// A property of an ItemObject seen without its value type: the writers, readers and value
    /// setters reach the value as object.
    /// </summary>
    internal interface IProperty
    {
        /// <summary>
        /// The type the property was defined with; it picks the xml writer of the property.
        /// </summary>
        Type PropertyType { get; }

        IDictionary<string, string> Attributes { get; }

        bool IsNullable { get; }

        /// <summary>
        /// True until a value is first assigned, and again after Cleanup.
        /// </summary>
        bool IsUnknown { get; }

        object GetValue();

        void SetValue(object value);

        void Cleanup();
    }
}
