/*
 * Abstract queue-processing cycle whose manual entry point creates an output XML document when the
 * caller passes null, then runs the derived class's processing with the manual flag set. Also an
 * XML writer that writes an unsigned 64-bit property as an element holding its numeric string, or
 * an is_null="1" attribute when a nullable value is empty.
 */
namespace Aras.Server.Replication
{
	using Aras.Server.Core;
	using System;
	using System.Xml;
	using System.Net.Mail;

	public abstract class QueueProcessingCycle
	{
		internal abstract void Process(System.Xml.XmlDocument outDom);
		internal abstract void Process(System.Xml.XmlDocument outDom, bool isManual);

		/// <summary>
		/// Being internal, this constructor stops types outside this assembly from deriving the
		/// cycle.
		/// </summary>
		internal QueueProcessingCycle()
		{
		}

		/// <summary>
		/// The ref parameter hands the document created here back to a caller that passed null.
		/// </summary>
		public void ProcessManual(ref System.Xml.XmlDocument outDom)
		{
			if (outDom == null)
			{
				outDom = Aras.Server.Core.BaseXml.CreateNewXMLDocument();
			}
			this.Process(outDom, true);
		}
	}
}
namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
	using System;
	using System.Xml;

	using Aras.Server.Core.Abstractions.Internal.ObjectModel;

	internal class PropertyUnsignedBigIntXmlWritter : BasePropertyXmlWriter
	{
		public override void Write(XmlWriter xmlWriter, string propertyName, IProperty property)
		{
			xmlWriter.WriteStartElement(propertyName);

			if (HandlePropertyAttributes(xmlWriter, property))
			{
				WriteProperty(xmlWriter, property);
			}
      
			xmlWriter.WriteEndElement();
		}

		private static void WriteProperty(XmlWriter xmlWriter, IProperty property)
		{
			if (property.IsNullable)
			{
				WriteNullableProperty(xmlWriter, property);
			}
			else
			{
				WriteNotNullableProperty(xmlWriter, property);
			}
		}

		private static void WriteNotNullableProperty(XmlWriter xmlWriter, IProperty property)
		{
			ulong value = (UInt64)property.GetValue();
			xmlWriter.WriteValue(UBigIntConverter.ToNumericString(value));
		}

		private static void WriteNullableProperty(XmlWriter xmlWriter, IProperty property)
		{
			// Unboxing to ulong? yields null for a missing value instead of throwing.
			ulong? value = (UInt64?)property.GetValue();

			if (value != null)
			{
				xmlWriter.WriteValue(UBigIntConverter.ToNumericString((ulong)value));
			}
			else
			{
				WriteNullValue(xmlWriter);
			}
		}

		private static void WriteNullValue(XmlWriter xmlWriter)
		{
			// A null is written as an attribute, so the element stays empty, for example <x
			// is_null="1"/>.
			xmlWriter.WriteStartAttribute("is_null");
			xmlWriter.WriteValue("1");
			xmlWriter.WriteEndAttribute();
		}
	}
}
