/*
 * Serves the ExecuteReminders SOAP action by delegating to the constructor-supplied workflow
 * service with the same request and response documents Apply receives, without other processing.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("ExecuteReminders")]
	internal sealed class ExecuteRemindersSoapAction : ISoapActionHandler
	{
		private readonly IWorkflow _workflow;

		public ExecuteRemindersSoapAction(IWorkflow workflow)
		{
			_workflow = workflow;
		}

		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			_workflow.ExecuteReminders(inDom, outDom);
		}
	}
}
