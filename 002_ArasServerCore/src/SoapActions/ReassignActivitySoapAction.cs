/*
 * Serves the ReassignActivity SOAP action: Apply is a one-line pass-through that forwards both the
 * request and response documents to the injected workflow service.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("ReassignActivity")]
	internal sealed class ReassignActivitySoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public ReassignActivitySoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.ReassignActivity(inDom, outDom);
		}
	}
}
