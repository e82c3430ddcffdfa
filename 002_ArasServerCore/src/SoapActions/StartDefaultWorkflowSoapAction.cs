/*
 * Serves the StartDefaultWorkflow SOAP action by passing both documents by ref; because they are
 * Apply's own parameters, any replacement the service makes never reaches Apply's caller.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("StartDefaultWorkflow")]
	internal sealed class StartDefaultWorkflowSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public StartDefaultWorkflowSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.StartDefaultWorkflow(ref inDom, ref outDom);
		}
	}
}
