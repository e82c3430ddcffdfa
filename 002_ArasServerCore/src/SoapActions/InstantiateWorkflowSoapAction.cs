/*
 * Serves the InstantiateWorkflow SOAP action: Apply performs a single call, passing its request
 * and response documents directly to the injected workflow service without inspecting them.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("InstantiateWorkflow")]
	internal sealed class InstantiateWorkflowSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public InstantiateWorkflowSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.InstantiateWorkflow(inDom, outDom);
		}
	}
}
