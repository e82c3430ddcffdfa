/*
 * Compiles a generator from a method id on first use, then hands each target element and optional
 * execution context to that generator; the instance is created once and reused.
 */
using System;


namespace Aras.TDF.Base
{
	public class ContentGeneratorController
	{
		public bool IsDynamic
		{
			get;
			protected set;
		}

		public string ElementName
		{
			get;
			protected set;
		}

		internal string GeneratorParametersData
		{
			get;
		}

		public ContentGeneratorController(SchemaElementFactory factory, string methodId, string elementName, bool isContentDynamic)
			: this(factory, methodId, elementName, isContentDynamic, string.Empty)
		{
		}

		/// <summary>
		/// The parameter string is stored unparsed until the first content generation.
		/// </summary>
		public ContentGeneratorController(SchemaElementFactory factory, string methodId, string elementName, bool isContentDynamic, string generatorParameters)
		{
			Factory = factory;
			MethodId = methodId;
			ElementName = elementName;
			IsDynamic = isContentDynamic;
			GeneratorParametersData = generatorParameters;
		}

		public void GenerateContent(DocumentSchemaElement targetElement)
		{
			GenerateContent(targetElement, null);
		}

		public void GenerateContent(DocumentSchemaElement targetElement, SchemaElementExecutionContext executionContext)
		{
			// Compilation, creation and parameter parsing happen only on the first call.
			if (ContentGenerator == null)
			{
				Type type = Factory.MethodEvaluator.DoCompile(MethodId);
				// The compiled type needs a constructor taking the factory and must derive from
				// ContentGenerator, or this line throws.
				ContentGenerator = (ContentGenerator)Activator.CreateInstance(type, Factory);
				ContentGenerator.ParseGenerationParameters(GeneratorParametersData);
			}

			ContentGenerator.GenerateContent(targetElement, executionContext);
		}


		private ContentGenerator ContentGenerator;
		private SchemaElementFactory Factory;
		private string MethodId;
	}
}
