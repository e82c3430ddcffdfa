/*
 * Defines the fault for a request item that names neither a type nor a type ID. Create looks up
 * fixed text and attaches the failed item as details, and ServerExceptionFactory routes this type
 * through Create.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	public class NeitherTypeNorTypeIdIsSpecifiedException : InnovatorServerException
	{
		internal NeitherTypeNorTypeIdIsSpecifiedException(string faultString, IExceptionDetail itemDetails)
			: base(new XmlQualifiedName("Server.NeitherTypeNorTypeIdIsSpecifiedException", "SOAP-ENV"), faultString, itemDetails)
		{
		}

		public NeitherTypeNorTypeIdIsSpecifiedException()
		{
		}

		public NeitherTypeNorTypeIdIsSpecifiedException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public NeitherTypeNorTypeIdIsSpecifiedException(string message)
			: base(message)
		{
		}

        internal static NeitherTypeNorTypeIdIsSpecifiedException Create(IErrorLookup errLookup, FailedItemDetails failedItem)
        {
            // The lookup takes no format arguments, so the message is the same for every item;
            // only the attached details differ.
            return new NeitherTypeNorTypeIdIsSpecifiedException(errLookup.Lookup("Aras.Server.Core.NeitherTypeNorTypeIdIsSpecifiedException"), failedItem);
        }
	}
}
