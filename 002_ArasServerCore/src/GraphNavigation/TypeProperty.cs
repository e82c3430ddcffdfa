/*
 * Describes one graph navigation property: its name, a value template and a value builder method.
 * The constructor compiles that method, falling back to the one named
 * gn_DefaultPropertyValueBuilder when no id is given. It instantiates the result as a
 * PropertyGetterBase, to which GetValue delegates. GetListOfBoundItemsProperties pulls the
 * property names referenced in the template.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.GraphNavigation
{
    public class TypeProperty
    {
        private readonly PropertyGetterBase _valueGetter;

        private const string DefaultValueBuilderName = "gn_DefaultPropertyValueBuilder";

        public string Name { get; }

        public string ValueTemplate { get; }

        public string ValueBuilderMethodId { get; }

        internal TypeProperty(
            string name,
            string valueTemplate,
            string valueBuilderMethodId,
            IServerMethodTypeCompiler methodTypeCompiler,
            ICacheMethod cacheMethod)
        {
            Name = name;
            ValueTemplate = valueTemplate;
            // The stored id keeps the value passed in, even when empty; the default method id
            // found below is used only for compiling.
            ValueBuilderMethodId = valueBuilderMethodId;

            if (string.IsNullOrEmpty(valueBuilderMethodId))
            {
                valueBuilderMethodId = cacheMethod.GetMethodIdByName(DefaultValueBuilderName);
            }

            var valueBuilderTypeInfo = methodTypeCompiler.DoCompile(valueBuilderMethodId);
            // Activator needs a public parameterless constructor, and the cast throws if the
            // compiled type does not derive from PropertyGetterBase.
            Object valueBuilderInstance = Activator.CreateInstance(valueBuilderTypeInfo);

            _valueGetter = (PropertyGetterBase)valueBuilderInstance;
        }

        public string GetValue(IList<Item> items, ItemTypeInfo itemType)
        {
            return _valueGetter.GetValue(items, Name, ValueTemplate, itemType);
        }

        public IList<string> GetListOfBoundItemsProperties()
        {
            var properties = new List<string>();

            // Scans brace pairs left to right and skips names starting with "@". For "{name}
            // ({@type}) {state}" it returns name and state.
            int openingBraceIndex = ValueTemplate.IndexOf("{", StringComparison.Ordinal);
            int closingBraceIndex = ValueTemplate.IndexOf("}", StringComparison.Ordinal);

            while (openingBraceIndex >= 0 && closingBraceIndex >= 0 &&
                   closingBraceIndex > openingBraceIndex)
            {
                string templateProperty = ValueTemplate.Substring(
                    openingBraceIndex + 1, closingBraceIndex - openingBraceIndex - 1);
                if (!templateProperty.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                {
                    properties.Add(templateProperty);
                }

                openingBraceIndex =
                    ValueTemplate.IndexOf("{", openingBraceIndex + 1, StringComparison.Ordinal);
                closingBraceIndex =
                    ValueTemplate.IndexOf("}", closingBraceIndex + 1, StringComparison.Ordinal);
            }

            return properties;
        }
    }
}
