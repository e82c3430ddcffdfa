/*
 * Wraps a content generator that is built from a server method on first use and then reused. On
 * the first GenerateContent call, the method id is compiled through the factory's MethodEvaluator.
 * The resulting type is then instantiated with the factory as its constructor argument, and the
 * stored parameter string is parsed. The instance is kept in ContentGenerator, so later calls skip
 * compilation.
 */
using System;

namespace Aras.TDF.Base
{
    public class ContentGeneratorController : ContentGeneratorControllerBase
    {
        public ContentGeneratorController(SchemaElementFactory factory, string methodId, string elementName, bool isContentDynamic) :
            base(factory, methodId, elementName, isContentDynamic, string.Empty)
        {
        }

        public ContentGeneratorController(SchemaElementFactory factory, string methodId, string elementName, bool isContentDynamic, string generatorParameters) :
            base(factory, methodId, elementName, isContentDynamic, generatorParameters)
        {
        }

        public override void GenerateContent(DocumentSchemaElement targetElement)
        {
            // Delegates with a null execution context, so both overloads share the same lazy
            // creation path.
            GenerateContent(targetElement, null);
        }

        public override void GenerateContent(DocumentSchemaElement targetElement, SchemaElementExecutionContext executionContext)
        {
            // The cast on the next line throws if Factory is not a SchemaElementFactory.
            if (ContentGenerator == null)
            {
                Type contentGeneratorType = ((SchemaElementFactory)Factory).MethodEvaluator.DoCompile(MethodId);
                ContentGenerator = (ContentGenerator)Activator.CreateInstance(contentGeneratorType, Factory);
                ContentGenerator.ParseGenerationParameters(GeneratorParametersData);
            }
            ContentGenerator.GenerateContent(targetElement, executionContext);
        }
    }
}
