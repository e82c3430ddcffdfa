/*
 * Serves the EvaluateActivity SOAP action by forwarding both XML documents, untouched, to the
 * workflow service supplied through the constructor and kept in a readonly field.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("EvaluateActivity")]
	internal sealed class EvaluateActivitySoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public EvaluateActivitySoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.EvaluateActivity(inDom, outDom);
		}
	}
}
