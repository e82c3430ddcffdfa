/*
 * Serves the CancelWorkflow SOAP action by delegating entirely to the injected workflow service,
 * which receives both the request and the response document.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("CancelWorkflow")]
	internal sealed class CancelWorkflowSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public CancelWorkflowSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.CancelWorkflow(inDom, outDom);
		}
	}
}
