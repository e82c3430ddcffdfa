/*
 * Defines the fault for a relationship type lookup that found no match. Its message constructor
 * reuses the Server.ItemTypeNotFoundException SOAP fault code, so clients see the same code for
 * both faults.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	public sealed class RelationshipTypeNotFoundException : InnovatorServerException
	{
		public RelationshipTypeNotFoundException(string faultMessage)
			: base(new XmlQualifiedName("Server.ItemTypeNotFoundException", "SOAP-ENV"), faultMessage)
		{
		}

		public RelationshipTypeNotFoundException()
		{
		}

		public RelationshipTypeNotFoundException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

        /// <summary>
        /// Formats the text from the criterion name and value, and attaches no item details.
        /// </summary>
        internal static RelationshipTypeNotFoundException Create(IErrorLookup errLookup, string criteriaName, string criteriaValue)
        {
            return new RelationshipTypeNotFoundException(errLookup.Lookup("Aras.Server.Core.RelationshipTypeNotFoundException", criteriaName, criteriaValue));
        }
	}
}
