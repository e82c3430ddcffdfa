/*
 * Handles a replication transaction request by writing an "Ok" SOAP response into the output
 * document and then passing the whole input document to the injected request processor.
 */
using Aras.Net;
using Aras.Server.Core.SoapActions;
using Aras.Server.Replication;
using System.Xml;

namespace Aras.Server.Core
{
    internal class CreateReplicationTxn : IInternalMethod
    {
        private readonly IInnovatorContext _context;
        private readonly IRequestProcessor _requestProcessor;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;

        public CreateReplicationTxn(IInnovatorContext context, IRequestProcessor requestProcessor, ISoapActionNameTransformer soapActionNameTransformer)
        {
            this._context = context;
            this._requestProcessor = requestProcessor;
            this._soapActionNameTransformer = soapActionNameTransformer;
        }

        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            // The response is written before processing starts, with the decoded SOAPACTION header
            // mapped by the name transformer.
            Soap.MakeResponseMessage(outDom, "Ok", this._context.GetDecodedHeader("SOAPACTION"), this._soapActionNameTransformer);
            this._requestProcessor.Process(inDom);
        }

        /// <summary>
        /// The event data is not used; only the two documents are passed on.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            this.IInternalMethod_Main(inDom, outDom);
        }
    }

}
