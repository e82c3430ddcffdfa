/*
 * Holds the Iterations XML node, which may be null, for ParseIterationsTagCommand.
 */
using System.Xml;
namespace Aras.Server.Core.AppliedUpdate.Parse
{
	internal class ParseIterationsTagRequest
	{
		public ParseIterationsTagRequest(XmlNode iterationsTag)
		{
			IterationsTag = iterationsTag;
		}

		public XmlNode IterationsTag { get; }
	}
}
