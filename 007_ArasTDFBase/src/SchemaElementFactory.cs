/*
 * Builds schema-element factories against an Innovator server and registers custom content
 * generators defined on a schema. LoadCustomGenerators queries the schema's tp_XmlSchemaElement
 * items. For each element that references a content generator item, it adds a
 * ContentGeneratorController to CustomGeneratorsCache under the element's name. Those controllers
 * later call back into MethodEvaluator to compile the generator method, and the evaluator is
 * fetched once and kept in _methodEvaluator.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions;

namespace Aras.TDF.Base
{
    public class SchemaElementFactory : SchemaElementFactoryBase
    {
        private IEvaluator _methodEvaluator = null;

        public IEvaluator MethodEvaluator
        {
            get
            {
                // The evaluator is taken from the connection's CCO, so only an IOMConnection can
                // supply it. Any other connection type throws NotSupportedException on each access
                // while the field is still null.
                if (_methodEvaluator == null)
                {
                    InnovatorInstance.getUserID();

                    IOMConnection connection = InnovatorInstance.getConnection() as IOMConnection;
                    if (connection != null)
                    {
                        _methodEvaluator = connection.CCO.Evaluator;
                    }
                    else
                    {
                        throw new NotSupportedException("This server connection can't be used for method evaluation.");
                    }
                }

                return _methodEvaluator;
            }
        }

        public SchemaElementFactory(Innovator innovatorInstance, string schemaId) : base(innovatorInstance, schemaId) { }

        public SchemaElementFactory(Innovator innovatorInstance, string schemaId, SchemaElementExecutionContext executionContext) :
            base(innovatorInstance, schemaId, executionContext)
        { }

        public SchemaElementFactory(IServerConnection serverConnection, string schemaId) : base(serverConnection, schemaId) { }

        public SchemaElementFactory(IServerConnection serverConnection, string schemaId, SchemaElementExecutionContext executionContext) :
            base(serverConnection, schemaId, executionContext)
        { }

        protected override void LoadCustomGenerators()
        {
            // A null or empty schema id skips the query entirely, so no custom generators are
            // registered.
            if (!string.IsNullOrEmpty(SchemaId))
            {
                Item schemaElements = InnovatorInstance.newItem("tp_XmlSchemaElement", "get");
                schemaElements.setProperty("source_id", SchemaId);
                schemaElements = schemaElements.apply();

                // A failed query registers nothing.
                if (!schemaElements.isError())
                {
                    int count = schemaElements.getItemCount();
                    for (int i = 0; i < count; i++)
                    {
                        Item schemaElement = schemaElements.getItemByIndex(i);
                        string elementName = schemaElement.getProperty("name");
                        Item contentGenerator = schemaElement.getPropertyItem("content_generator");
                        // Only the exact string "1" marks the content as dynamic; any other value
                        // or a missing property gives false.
                        bool isContentDynamic = (schemaElement.getProperty("is_content_dynamic") == "1");
                        string generatorParameters = schemaElement.getProperty("generator_parameters");
                        // Elements without a content generator reference are skipped.
                        if (contentGenerator != null)
                        {
                            List<ContentGeneratorControllerBase> generatorControllers;
                            // Elements sharing a name share one list, so a name that appears on
                            // several schema elements yields several controllers, kept in query
                            // order.
                            if (!CustomGeneratorsCache.TryGetValue(elementName, out generatorControllers))
                            {
                                generatorControllers = new List<ContentGeneratorControllerBase>();

                                CustomGeneratorsCache[elementName] = generatorControllers;
                            }

                            // Only the generator item's id is stored here; compiling and creating
                            // the generator waits until content is first generated.
                            generatorControllers.Add(new ContentGeneratorController(this, contentGenerator.getID(), elementName, isContentDynamic, generatorParameters));
                        }
                    }
                }
            }
        }
    }
}
