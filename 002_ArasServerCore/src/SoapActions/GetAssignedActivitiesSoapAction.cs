/*
 * Serves the GetAssignedActivities SOAP action. Apply gives the injected workflow service the
 * request document and the response document, and contributes no logic of its own.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("GetAssignedActivities")]
	internal sealed class GetAssignedActivitiesSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public GetAssignedActivitiesSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.GetAssignedActivities(inDom, outDom);
		}
	}
}
