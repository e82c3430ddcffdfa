/*
 * Serves the CloseWorkflow SOAP action: Apply hands the request and response documents straight to
 * the injected workflow service, doing no work itself.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("CloseWorkflow")]
	internal sealed class CloseWorkflowSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public CloseWorkflowSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.CloseWorkflow(inDom, outDom);
		}
	}
}
