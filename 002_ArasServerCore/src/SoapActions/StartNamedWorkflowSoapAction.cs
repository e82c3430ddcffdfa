/*
 * Serves the StartNamedWorkflow SOAP action with ref arguments. Those are Apply's local
 * parameters, so if the service swaps either document, Apply's caller still keeps the originals.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("StartNamedWorkflow")]
	internal sealed class StartNamedWorkflowSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public StartNamedWorkflowSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.StartNamedWorkflow(ref inDom, ref outDom);
		}
	}
}
