/*
 * Holds a graph part type's id, name and property list and compiles two pluggable methods for it:
 * one computes property values for a chain of items, the other its key. Both are compiled and
 * instantiated once in the constructor; GetValues and GetKey only delegate to them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.GraphNavigation
{
    internal abstract class GraphPartType
    {
        private readonly NodePropertiesGetterBase _valuesGetter;
        private const string DefaultValuesBuilderName = "gn_DefaultNodePropertiesBuilder";
        private readonly KeyGetterBase _keyGetter;
        private const string DefaultKeyGetterName = "gn_DefaultNodeKeyBuilder";

        public string Id { get; }

        public string Name { get; }

        public string ValueBuilderMethodId { get; }

        public string KeyBuilderMethodId { get; }

        public IReadOnlyList<TypeProperty> Properties { get; }

        protected GraphPartType(string id, string name, string valueBuilderMethodId, string keyBuilderMethodId,
            IList<TypeProperty> properties, IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod)
        {
            this.Id = id;
            this.Name = name;
            this.ValueBuilderMethodId = valueBuilderMethodId;
            // The exposed method id keeps what was passed, possibly empty, while an empty id is
            // replaced by a default method looked up by name before compiling.
            if (string.IsNullOrEmpty(valueBuilderMethodId))
                valueBuilderMethodId = cacheMethod.GetMethodIdByName(DefaultValuesBuilderName);
            _valuesGetter = (NodePropertiesGetterBase)System.Activator.CreateInstance(methodTypeCompiler.DoCompile(valueBuilderMethodId));
            this.KeyBuilderMethodId = keyBuilderMethodId;
            if (string.IsNullOrEmpty(keyBuilderMethodId))
                keyBuilderMethodId = cacheMethod.GetMethodIdByName(DefaultKeyGetterName);
            _keyGetter = (KeyGetterBase)System.Activator.CreateInstance(methodTypeCompiler.DoCompile(keyBuilderMethodId));
            // ReadOnlyCollection wraps the given list rather than copying it and throws on null.
            this.Properties = new ReadOnlyCollection<TypeProperty>(properties);
        }

        public IDictionary<string, string> GetValues(IList<IOM.Item> items, ItemTypeInfo itemType)
        {
            return _valuesGetter.GetPropertyValues(items, Properties, itemType);
        }

        public IDictionary<string, string> GetKey(IList<IOM.Item> items)
        {
            return _keyGetter.GetKey(items);
        }
    }
}
