/*
 * Serves the ActivateActivity SOAP action by passing only the request document to the injected
 * workflow service; Apply never touches the response document.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("ActivateActivity")]
	internal sealed class ActivateActivitySoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public ActivateActivitySoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.ActivateActivity(inDom);
		}
	}
}
