/*
 * Holds a named set of IProperty cells plus free-form attributes. Properties come from definitions
 * through DefineProperty, which creates each cell and rejects duplicate names. Access is by name,
 * either untyped or cast to Property<T>. Clone copies each cell through ICloneable, whereas the
 * protected ItemObject(ItemObject) constructor shares the source's dictionary.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.ObjectModel.ExceptionTypes;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;

namespace Aras.Server.Core.Abstractions.Internal.ObjectModel
{
    internal class ItemObject : ICloneable
    {
        private readonly Dictionary<string, IProperty> _mProperties;
        private Dictionary<string, string> _mAttributes;

        #region Constructors

        protected ItemObject(IDictionary<string, IProperty> properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            _mProperties = new Dictionary<string, IProperty>(50);
            foreach (var prop in properties)
            {
                // Every property must implement ICloneable, or the cast throws
                // InvalidCastException. The item's attributes are not copied.
                var tmpProp = (IProperty) ((ICloneable) prop.Value).Clone();
                _mProperties.Add(prop.Key, tmpProp);
            }
        }

        public ItemObject(IEnumerable<IPropertyDefinition> propertiesDefinition)
        {
            if (propertiesDefinition == null)
            {
                throw new ArgumentNullException("propertiesDefinition");
            }

            _mProperties = new Dictionary<string, IProperty>(50);
            foreach (var propDef in propertiesDefinition)
            {
                DefineProperty(propDef);
            }
        }

        protected ItemObject(ItemObject itemObject)
        {
            if (itemObject == null)
            {
                throw new ArgumentNullException("itemObject");
            }

            // The dictionary itself is shared, so a property defined on either object shows on
            // both. Attributes start empty.
            _mProperties = itemObject._mProperties;
        }

        public ItemObject()
        {
            _mProperties = new Dictionary<string, IProperty>();
        }
        #endregion

        public IDictionary<string, string> Attributes
        {
            get { return _mAttributes ?? (_mAttributes = new Dictionary<string, string>()); }
        }

        public IProperty DefineProperty(IPropertyDefinition propertyDefinition)
        {
            if (propertyDefinition == null)
            {
                throw new ArgumentNullException("propertyDefinition");
            }

            var prop = propertyDefinition.CreateProperty();
            try
            {
                _mProperties.Add(propertyDefinition.Name, prop);
                return prop;
            }
            catch (ArgumentException)
            {
                throw new PropertyAlreadyExistsException();
            }
        }

        public IProperty Property(string name)
        {
            // An undefined name throws KeyNotFoundException.
            return _mProperties[name];
        }

        public Property<T> Property<T>(string name)
        {
            // Throws InvalidCastException when the stored property has a different T.
            return (Property<T>) Property(name);
        }

        public IEnumerable<string> PropertyNames
        {
            get { return _mProperties.Keys; }
        }

        #region ICloneable Members

        public object Clone()
        {
            return new ItemObject(_mProperties);
        }

        #endregion
    }
}
