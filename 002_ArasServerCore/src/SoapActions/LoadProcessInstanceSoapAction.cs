/*
 * Serves the LoadProcessInstance SOAP action by handing the incoming and outgoing XML documents to
 * the workflow service injected at construction, adding no logic here.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("LoadProcessInstance")]
	internal sealed class LoadProcessInstanceSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public LoadProcessInstanceSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.LoadProcessInstance(inDom, outDom);
		}
	}
}
