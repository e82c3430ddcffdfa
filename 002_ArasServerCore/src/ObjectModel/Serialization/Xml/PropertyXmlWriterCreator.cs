/*
 * Maps a property's value type to the writer that serializes it. A static constructor fills one
 * shared dictionary with a single writer instance per registered type, and that instance is reused
 * for every property of its type. Nullable and non-nullable forms are registered separately.
 * Create looks up the property's exact type and falls back to the default writer when nothing
 * matches.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters;
using System.Collections.Generic;
using System.Drawing;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml
{
    internal sealed class PropertyXmlWriterCreator
    {
        /// <summary>
        /// Lookups use the exact type. A subclass of a registered type, or a nullable form that is
        /// not registered, misses and falls back to _default.
        /// </summary>
        private static Dictionary<System.Type, IPropertyXmlWriter> _dic;
        private static IPropertyXmlWriter _default;

        private PropertyXmlWriterCreator()
        {
        }

        /// <summary>
        /// Runs once before first use, so the map is complete before any Create call. A duplicate
        /// key added in Init would throw here and leave the class unusable.
        /// </summary>
        static PropertyXmlWriterCreator()
        {
            Init();
        }

        private static void Init()
        {
            _dic = new Dictionary<System.Type, IPropertyXmlWriter>();

            _dic.Add(typeof(bool?), new PropertyBooleanXmlWriter());
            _dic.Add(typeof(bool), new PropertyBooleanXmlWriter());
            _dic.Add(typeof(System.DateTime?), new PropertyDateTimeXmlWriter());
            _dic.Add(typeof(System.DateTime), new PropertyDateTimeXmlWriter());
            _dic.Add(typeof(decimal?), new PropertyDecimalXmlWriter());
            _dic.Add(typeof(decimal), new PropertyDecimalXmlWriter());
            _dic.Add(typeof(double?), new PropertyFloatXmlWriter());
            _dic.Add(typeof(double), new PropertyFloatXmlWriter());
            _dic.Add(typeof(int?), new PropertyIntegerXmlWriter());
            _dic.Add(typeof(int), new PropertyIntegerXmlWriter());
            _dic.Add(typeof(ItemObject), new PropertyItemObjectXmlWriter());
            _dic.Add(typeof(MultilingualString?), new PropertyMultilingualStringXmlWriter());
            _dic.Add(typeof(MultilingualString), new PropertyMultilingualStringXmlWriter());
            // Both the string and XElement lists map to the same writer, which writes either form.
            _dic.Add(typeof(MultiValueList<string>?), new PropertyMultiValueListXmlWriter());
            _dic.Add(typeof(MultiValueList<System.Xml.Linq.XElement>?), new PropertyMultiValueListXmlWriter());
            _dic.Add(typeof(MultiValueList<string>), new PropertyMultiValueListXmlWriter());
            _dic.Add(typeof(MultiValueList<System.Xml.Linq.XElement>), new PropertyMultiValueListXmlWriter());
            _dic.Add(typeof(Color?), new PropertyColorXmlWriter());
            _dic.Add(typeof(Color), new PropertyColorXmlWriter());

            _dic.Add(typeof(ulong?), new PropertyUnsignedBigIntXmlWriter());
            _dic.Add(typeof(ulong), new PropertyUnsignedBigIntXmlWriter());
            // The default writer is only a fallback and is never stored in the dictionary.
            _default = new PropertyDefaultXmlWriter();
        }

        private static IPropertyXmlWriter GetWriterByType(System.Type type)
        {
            // Any type that is not registered, string for instance, goes to the default writer,
            // which formats through XmlWriter.WriteValue.
            if (!_dic.TryGetValue(type, out IPropertyXmlWriter writer))
                writer = _default;

            return writer;
        }

        public static IPropertyXmlWriter Create(IProperty property)
        {
            return GetWriterByType(property.PropertyType);
        }
    }
}
