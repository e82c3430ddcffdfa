/*
 * Fills relationship tables by wrapping the input and output documents in a
 * PopulateRelationshipsTables action and handing it to the action processor, which does all the
 * work.
 */
namespace Aras.Server.Core
{
    using System.Xml;
    using Aras.Mediator;
    using Aras.Server.Client.Abstractions.Internal;
    using Aras.Server.Core.Abstractions;

    public class GetItemGrid : CCProxy, IGetItemGrid    
    {
        private readonly IActionProcessor _actionProcessor;

        internal GetItemGrid(IActionProcessor actionProcessor)
        {
            _actionProcessor = actionProcessor;
        }

        public void PopulateRelationshipsTables(XmlDocument inDom, XmlDocument outDom)
        {
            _actionProcessor.Process(new PopulateRelationshipsTables(inDom, outDom));
        }
    }
}
