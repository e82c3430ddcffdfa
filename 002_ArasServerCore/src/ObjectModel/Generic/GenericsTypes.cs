/*
 * Implements the typed property cells that ItemObject stores. A PropertyDefinition<T> carries a
 * name, a nullability flag and typeof(T), and creates fresh Property<T> instances from them. Each
 * property starts unknown, becomes known on its first assignment and returns to unknown on
 * Cleanup. The non-generic IProperty members route through the typed Value, so its checks also
 * apply to untyped access.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.ObjectModel.ExceptionTypes;

namespace Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic
{
    internal class Property<T> : IProperty, ICloneable
    {
        private Dictionary<string, string> _mAttributes;
        private T _mValue;

        public Property(bool isNullable, Type propertyType)
        {
            IsNullable = isNullable;
            IsUnknown = true;
            PropertyType = propertyType;
        }

        public Type PropertyType { get; }

        #region IProperty<T> Members

        public T Value
        {
            get
            {
                // Reading before any assignment, or after Cleanup, throws instead of returning
                // default(T).
                if (IsUnknown)
                {
                    throw new PropertyIsUnknownException();
                }
                return _mValue;
            }
            set
            {
                if (!IsNullable)
                {
                    // Only a real null is rejected. For T = int, 0 equals default but value ==
                    // null is false, so 0 is accepted; for T = string, null passes both tests and
                    // throws.
                    if (Equals(value, default(T)) && value == null)
                    {
                        throw new PropertyIsNotNullableException();
                    }
                }

                IsUnknown = false;
                _mValue = value;
            }
        }

        object IProperty.GetValue()
        {
            return Value;
        }

        void IProperty.SetValue(object value)
        {
            // The cast throws InvalidCastException when the object is not a T, and unboxing null
            // into a value-type T throws NullReferenceException.
            Value = (T) value;
        }

        #endregion

        #region Implementation of IProperty<T>

        #region Attributes

        public IDictionary<string, string> Attributes
        {
            get { return _mAttributes ?? (_mAttributes = new Dictionary<string, string>()); }
        }

        #endregion

        #region IsNull

        public bool IsNullable { get; }

        #endregion

        #region IsUnknown

        public bool IsUnknown { get; private set; }

        #endregion

        #endregion

        public void Cleanup()
        {
            // The stored value stays in place but cannot be read, because the getter throws while
            // the property is unknown. Attributes are dropped and recreated empty on the next
            // access.
            IsUnknown = true;
            _mAttributes = null;
        }

        #region Implementation of ICloneable

        public object Clone()
        {
            // The copy keeps the same nullability and type but has no attributes. An ICloneable
            // value is cloned; any other value, including a non-cloneable reference, is shared.
            var newProperty = new Property<T>(IsNullable, PropertyType);
            if (!IsUnknown)
            {
                switch (Value)
                {
                    case ICloneable value:
                    {
                        newProperty.Value = (T) value.Clone();
                        break;
                    }
                    default:
                    {
                        newProperty.Value = Value;
                        break;
                    }
                }
            }

            return newProperty;
        }

        #endregion
    }

    internal class PropertyDefinition<T> : IPropertyDefinition
    {
        #region IPropertyDefinition<T> Members

        public PropertyDefinition(string name, bool isNullable)
        {
            Name = name;
            IsNullable = isNullable;
            PropertyType = typeof(T);
        }

        public Type PropertyType { get; }

        public bool IsNullable { get; set; }

        public string Name { get; set; }

        #endregion

        #region IPropertyDefinition<T>

        public Property<T> CreatePropertyGeneric()
        {
            return new Property<T>(IsNullable, PropertyType);
        }

        public IProperty CreateProperty()
        {
            return CreatePropertyGeneric();
        }

        #endregion
    }
}
