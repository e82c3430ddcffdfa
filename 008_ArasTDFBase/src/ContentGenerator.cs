/*
 * Fills a newly created document element with schema-required content: default or fixed attribute
 * values, a text node for mixed content, and the minimum number of each insertable child element.
 * The base ContentGenerator generates nothing and only holds parameters parsed from JSON;
 * BaseContentGenerator supplies the schema-driven behaviour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Schema;

namespace Aras.TDF.Base
{
    public class ContentGenerator {
	    protected SchemaElementFactoryBase Factory { get; set; }
		public Dictionary<string, object> GenerationParameters { get; private set; } = new Dictionary<string, object>();
        
        public ContentGenerator(SchemaElementFactoryBase factory) {
            Factory = factory;
        }

	    public virtual void GenerateContent(DocumentSchemaElement targetElement, SchemaElementExecutionContext executionContext) {}

	    public virtual void ParseGenerationParameters(string inputParametersData) {
		    // Cleared first so that empty input leaves no stale parameters; non-empty input
		    // replaces the dictionary entirely.
		    GenerationParameters.Clear();
		    if(!string.IsNullOrEmpty(inputParametersData)) {
			    GenerationParameters = ComplexObjectJsonDeserializer.Deserialize(inputParametersData);
		    }
	    }
	}

	public class BaseContentGenerator : ContentGenerator {
		public BaseContentGenerator(SchemaElementFactoryBase factory)
			: base(factory) {
		}

		public override void GenerateContent(DocumentSchemaElement targetElement, SchemaElementExecutionContext executionContext) {
			
			if (targetElement != null) {
				string xmlSchematElementNodeName = targetElement.NodeName;
				XmlSchemaValidatorHelper validationHelper = Factory.ValidationHelper;
				var xmlSchematElementName = validationHelper.GetXmlQualifiedNameByNodeName(xmlSchematElementNodeName);
				IList<XmlSchemaAttributeExtended> xmlSchematElementAttributes = validationHelper.GetNodeAttributesExByNodeName(xmlSchematElementName);
				var insertElements = validationHelper.GetInsertElements(targetElement.Origin);

				SchemaNodeDataTypes nodeType = Factory.GetElementTypeByNodeName(xmlSchematElementNodeName);

				foreach (XmlSchemaAttributeExtended attribute in xmlSchematElementAttributes ) {
					// A default value wins over a fixed one; an attribute with neither is not
					// written.
					string value = 
						!string.IsNullOrEmpty(attribute.Default) ? attribute.Default :
						!string.IsNullOrEmpty(attribute.Fixed) ? attribute.Fixed : string.Empty;
					
					if(!string.IsNullOrEmpty(value)) {
						targetElement.SetAttribute(attribute.Name, value);
					}
				}

				// Mixed-content elements get a text node first, ahead of any required children.
				if(nodeType == SchemaNodeDataTypes.Mixed) {
					targetElement.AddChild(Factory.CreateTextNode());
				}

				foreach (XmlSchemaElement childElement in insertElements) {
					// A MinOccursString of "2" adds two new elements of that name, and an empty
					// value adds none. Non-numeric text makes Convert.ToInt32 throw
					// FormatException.
					if (!string.IsNullOrEmpty(childElement.MinOccursString)) {
						int requiredCountValue = Convert.ToInt32(childElement.MinOccursString, CultureInfo.InvariantCulture);
						for (int i = 0; i < requiredCountValue; i++) {
							string nodeName = validationHelper.GetXmlSchemaElementName(childElement);
							targetElement.AddChild(Factory.NewElement(nodeName));
						}
					}
				}
			}
		}
	}
}
