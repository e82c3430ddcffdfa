/*
 * Serves the ValidateVote SOAP action by forwarding the request and response documents to the
 * injected workflow service, without any checks in this handler.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("ValidateVote")]
	internal sealed class ValidateVoteSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public ValidateVoteSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.ValidateVote(inDom, outDom);
		}
	}
}
