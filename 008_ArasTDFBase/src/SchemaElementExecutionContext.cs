/*
 * Carries a document id together with an item type name and a content builder method name. These
 * two names default to "tp_Block" and "tp_DocumentGet" unless a constructor receives a non-empty
 * value.
 */
namespace Aras.TDF.Base
{	
	public class SchemaElementExecutionContext
	{
		public string DocumentId { get; }
		public string DocumentItemType { get; } = "tp_Block";
		public string ContentBuilderMethod { get; } = "tp_DocumentGet";


		public SchemaElementExecutionContext(string documentId) 
		{
			DocumentId = documentId;		
		}

		public SchemaElementExecutionContext(string documentId, string documentItemType)
			: this(documentId, documentItemType, null)
		{
			
		}

		public SchemaElementExecutionContext(string documentId, string documentItemType, string contentBuilderMethod) 
			: this(documentId)
		{
			// Null or empty arguments keep the defaults.
			if (string.IsNullOrEmpty(documentItemType) == false)
				DocumentItemType = documentItemType;

			if (string.IsNullOrEmpty(contentBuilderMethod) == false)
				ContentBuilderMethod = contentBuilderMethod;
		}
	}
}
