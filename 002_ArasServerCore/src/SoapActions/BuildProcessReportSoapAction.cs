/*
 * Serves the BuildProcessReport SOAP action: Apply forwards the request and response documents
 * unchanged to the injected workflow service and adds nothing itself.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("BuildProcessReport")]
	internal sealed class BuildProcessReportSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public BuildProcessReportSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.BuildProcessReport(inDom, outDom);
		}
	}
}
