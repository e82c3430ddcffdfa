/*
 * Writes one named IProperty to an XmlWriter. The alias pins IProperty to the internal
 * object-model interface.
 */
using System.Xml;
using IProperty = Aras.Server.Core.Abstractions.Internal.ObjectModel.IProperty;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal interface IPropertyXmlWriter
    {
        void Write(
            XmlWriter xmlWriter,
            string propertyName,
            IProperty property);
    }
}
