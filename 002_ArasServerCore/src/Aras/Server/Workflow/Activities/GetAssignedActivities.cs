/*
 * Holds a request document, a response document and an Optimized flag as an IAction message. The
 * flag defaults to false, and the type has no logic of its own.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Workflow.Activities
{
	internal sealed class GetAssignedActivities : IAction
	{
        public XmlDocument InDom { get; }
        public XmlDocument OutDom { get; }
        public bool Optimized { get; }

        public GetAssignedActivities(XmlDocument inDom, XmlDocument outDom, bool optimized = false)
		{
            InDom = inDom;
            OutDom = outDom;
            Optimized = optimized;
		}
	}
}
