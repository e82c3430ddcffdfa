/*
 * Serves the StartWorkflow SOAP action: Apply forwards the request and response documents by value
 * to the injected workflow service, unlike the ref-based start variants.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("StartWorkflow")]
	internal sealed class StartWorkflowSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public StartWorkflowSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.StartWorkflow(inDom, outDom);
		}
	}
}
