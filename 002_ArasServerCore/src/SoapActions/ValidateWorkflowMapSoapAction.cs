/*
 * Serves the ValidateWorkflowMap SOAP action: Apply passes both documents unchanged to the
 * injected workflow service, and this class carries no state beyond that service.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("ValidateWorkflowMap")]
	internal sealed class ValidateWorkflowMapSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public ValidateWorkflowMapSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.ValidateWorkflowMap(inDom, outDom);
		}
	}
}
