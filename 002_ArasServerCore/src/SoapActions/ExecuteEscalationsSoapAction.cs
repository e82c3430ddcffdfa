/*
 * Serves the ExecuteEscalations SOAP action: Apply does no parsing or checks and simply passes
 * both the request and response documents to the injected workflow service.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("ExecuteEscalations")]
	internal sealed class ExecuteEscalationsSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public ExecuteEscalationsSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.ExecuteEscalations(inDom, outDom);
		}
	}
}
