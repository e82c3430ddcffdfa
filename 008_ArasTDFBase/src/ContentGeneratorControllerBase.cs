/*
 * Holds per-element generation settings and hands content generation to a ContentGenerator,
 * creating a BaseContentGenerator on first use when a derived controller has not assigned one.
 */
namespace Aras.TDF.Base
{
    public class ContentGeneratorControllerBase {
        protected ContentGenerator ContentGenerator;
        protected SchemaElementFactoryBase Factory;
        protected string MethodId;

        public bool IsDynamic { get; protected set; }
        public string ElementName { get; protected set; }
		/// <summary>
		/// Raw generator parameter text; the shorter constructor sets it to an empty string.
		/// </summary>
		protected internal string GeneratorParametersData { get; }

		public ContentGeneratorControllerBase(SchemaElementFactoryBase factory, string methodId, string elementName, bool isContentDynamic)
		: this(factory, methodId, elementName, isContentDynamic, string.Empty) {
	    }

		public ContentGeneratorControllerBase(SchemaElementFactoryBase factory, string methodId, string elementName, bool isContentDynamic, string generatorParameters) {
			Factory = factory;
			MethodId = methodId;
			ElementName = elementName;
			IsDynamic = isContentDynamic;
			GeneratorParametersData = generatorParameters;
		}

		public virtual void GenerateContent(DocumentSchemaElement targetElement) {
			GenerateContent(targetElement, null);
        }

		public virtual void GenerateContent(DocumentSchemaElement targetElement, SchemaElementExecutionContext executionContext) {
			// Because creation is lazy, a generator that a subclass assigns before the first call
			// is kept and used instead.
			if (ContentGenerator == null) {
				ContentGenerator = new BaseContentGenerator(Factory);
			}
			ContentGenerator.GenerateContent(targetElement, executionContext);
		}
    }
}
