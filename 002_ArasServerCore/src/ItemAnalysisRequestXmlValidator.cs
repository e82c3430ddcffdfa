/*
 * Runs item analysis over a request document when analysis is enabled, passing each selected Item
 * element to the analysis service in document order.
 */
namespace Aras.Server.Core
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using Aras.Server.Core.Abstractions.Internal;
	using Aras.Server.Core.ItemAnalysis;

	internal sealed class ItemAnalysisRequestXmlValidator : IRequestXmlValidator
	{
		private readonly IItemAnalysisInfo _analysisInfo;
		private readonly IItemAnalysisService _itemAnalysisService;

		public ItemAnalysisRequestXmlValidator(IItemAnalysisInfo analysisInfo, IItemAnalysisService itemAnalysisService)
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
		/// Selects only Item elements that carry a where attribute or contain some descendant with
		/// a condition attribute; other Items are not analyzed, and a null node list becomes an
		/// empty sequence.
		/// </summary>
		private static IEnumerable<XmlElement> EnumerateItems(XmlNode xmlWithItemNodes) =>
			xmlWithItemNodes.SelectNodes("//Item[@where | descendant::*[@condition]]")?.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>();
	}
}
