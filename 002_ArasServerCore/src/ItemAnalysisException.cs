/*
 * Defines the item analysis fault. Every constructor uses the shared fault code, and the
 * parameterless one supplies a default message instead of leaving it unset.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public sealed class ItemAnalysisException : InnovatorServerException
	{
        private const string ItemAnalysisExceptionMessage = "An error has occurred during Item analyze.";
        /// <summary>
        /// Built once and reused by all three constructors.
        /// </summary>
        private static readonly XmlQualifiedName ItemAnalysisFaultCode = new XmlQualifiedName("Server.ItemAnalysisException", "SOAP-ENV");

        public ItemAnalysisException() 
            : base(ItemAnalysisFaultCode, ItemAnalysisExceptionMessage)
        {
        }

        public ItemAnalysisException(string faultMessage)
			: base(ItemAnalysisFaultCode, faultMessage)
		{
		}

        public ItemAnalysisException(string faultMessage, Exception innerException)
			: base(ItemAnalysisFaultCode, faultMessage, innerException)
		{
		}
	}
}
