/*
 * Runs item analysis over a request document when analysis is enabled, passing every Item element
 * found at any depth to the analysis service in document order.
 */
namespace Aras.Server.Core
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using Aras.Server.Core.Abstractions.Internal;
	using Aras.Server.Core.ItemAnalysis;

	internal sealed class ItemActionAnalysisRequestXmlValidator : IRequestXmlValidator
	{
		private readonly IItemAnalysisInfo _analysisInfo;
		private readonly IItemAnalysisService _itemAnalysisService;

		public ItemActionAnalysisRequestXmlValidator(IItemAnalysisInfo analysisInfo, IItemAnalysisService itemAnalysisService)
		{
		   _analysisInfo = analysisInfo;
		   _itemAnalysisService = itemAnalysisService;
		}

		public void Validate(XmlDocument requestXml)
		{
			if (!_analysisInfo.IsEnabled)
			{
				return;
			}

			foreach (var item in EnumerateItems(requestXml))
			{
			   _itemAnalysisService.AnalyzeItem(item);
			}
		}

		/// <summary>
		/// A null result from SelectNodes becomes an empty sequence, so a document with no Item
		/// elements is simply passed over.
		/// </summary>
		private static IEnumerable<XmlElement> EnumerateItems(XmlNode xmlWithItemNodes) =>
			xmlWithItemNodes.SelectNodes("//Item")?.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>();
	}
}
