/*
 * Presents a read-only list of evaluated environment attributes and writes them as one XML
 * element. The XML support is write-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Aras.Server.Core.AccessControl.Mandatory;

internal class EvaluatedEnvironmentAttributeCollection : ReadOnlyCollection<EvaluatedEnvironmentAttribute>, IXmlSerializable
{
    /// <summary>
    /// ReadOnlyCollection wraps the given list rather than copying it, so later changes to that
    /// list show through.
    /// </summary>
    public EvaluatedEnvironmentAttributeCollection(IList<EvaluatedEnvironmentAttribute> evaluatedEnvironmentAttributes)
        : base(evaluatedEnvironmentAttributes)
    {
    }

    public XmlSchema GetSchema() => null;

    public void ReadXml(XmlReader reader)
    {
        throw new NotSupportedException();
    }

    public void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }

        // Each attribute writes its own Attr element inside EnvAttrs, in list order. An empty
        // collection still produces an empty EnvAttrs element.
        writer.WriteStartElement("EnvAttrs");

        foreach (var evaluatedEnvironmentAttributes in this)
        {
            evaluatedEnvironmentAttributes.WriteXml(writer);
        }

        writer.WriteEndElement();
    }
}
