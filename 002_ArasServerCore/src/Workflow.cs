using System;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Mediator;
using IWorkflow = Aras.Server.Core.Abstractions.IWorkflow;

namespace Aras.Server.Core {
	/// <contentlist>
	///   <content address="CallContext.Workflow" name="Workflow Property" />
	///   <content address="M:Aras.Server.Core.Workflow.InstantiateWorkflow(System.Xml.XmlDocument@,System.Xml.XmlDocument@)" name="InstantiateWorkflow Method" />
	///   <content address="M:Aras.Server.Core.Workflow.InstantiateWorkflowInternal(System.Xml.XmlDocument,System.Xml.XmlDocument)" name="InstantiateWorkflowInternal Method" />
	///   <content address="M:Aras.Server.Core.Workflow.ValidateWorkflowMap(System.Xml.XmlDocument@,System.Xml.XmlDocument@)" name="ValidateWorkflowMap Method" />
	///   <content address="M:Aras.Server.Core.Workflow.StartWorkflow(System.Xml.XmlDocument@,System.Xml.XmlDocument@)" name="StartWorkflow Method" />
	///   <content address="M:Aras.Server.Core.Workflow.CloseWorkflow(System.Xml.XmlDocument@,System.Xml.XmlDocument@)" name="CloseWorkflow Method" />
	///   <content address="M:Aras.Server.Core.Workflow.cancelWorkflow(System.Xml.XmlDocument@,System.Xml.XmlDocument@)" name="cancelWorkflow Method" />
	///   <content address="M:Aras.Server.Core.Workflow.EvaluateActivity(System.Xml.XmlDocument@,System.Xml.XmlDocument@)" name="EvaluateActivity Method" />
	///   <content address="M:Aras.Server.Core.Workflow.GetAssignedActivities(System.Xml.XmlDocument,System.Xml.XmlDocument)" name="GetAssignedActivities Method" />
	///   <content address="M:Aras.Server.Core.Workflow.ExecuteEscalations(System.Xml.XmlDocument,System.Xml.XmlDocument)" name="ExecuteEscalations Method" />
	///   <content address="M:Aras.Server.Core.Workflow.ExecuteReminders(System.Xml.XmlDocument,System.Xml.XmlDocument)" name="ExecuteReminders Method" />
	///   <content address="M:Aras.Server.Core.Workflow.BuildProcessReport(System.Xml.XmlDocument,System.Xml.XmlDocument)" name="BuildProcessReport Method" />
	/// </contentlist>
	public class Workflow : CCProxy, IWorkflow {
		
		/// <summary>
		/// Every workflow operation is built as a named action and run through the processor; the
		/// class holds no other state.
		/// </summary>
		private readonly IActionsFactory _actionsFactory;
		private readonly IActionProcessor _actionProcessor;

		/// <summary>
		/// Internal so the call context supplies the action factory and processor.
		/// </summary>
		internal Workflow(IActionsFactory actionHandlersFactory, IActionProcessor actionProcessor) {
			_actionsFactory = actionHandlersFactory;
			_actionProcessor = actionProcessor;
		}

        /// <summary>
        /// Method for activity instantiates (create copy instance of the activity from template) 
        /// </summary>
        /// <param name="inDom">The Innovator sent TransferXml DOM</param>
        /// <param name="outDom">The outdom xml DOM with results of a method</param>
        /// <remarks>Call order: 6</remarks>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public void InstantiateWorkflow(ref XmlDocument inDom, ref XmlDocument outDom) {
			// The ref parameters are only there for the old signature; the documents are passed on
			// and never replaced.
			InstantiateWorkflowInternal(inDom, outDom);
		}

        /// <summary>
        /// Method for activity instantiates (create copy instance of the activity from template) 
        /// </summary>
        /// <param name="inDom">The Innovator sent TransferXml DOM</param>
        /// <param name="outDom">The outdom xml DOM with results of a method</param>
        /// <remarks>Call order: 6</remarks>
		public void InstantiateWorkflowInternal(XmlDocument inDom, XmlDocument outDom) {
			// The action name string picks the handler, so its exact spelling and case must match
			// what the factory knows.
			IAction action = _actionsFactory.CreateItemAction("instantiateWorkflow", inDom, outDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Method for checking workflow map for loops.
        /// </summary>
        /// <param name="itemDom">Item xml DOM</param>
        /// <param name="responseDom">The outdom xml DOM with results of a method</param>
        /// <remarks>Call order: 0</remarks>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public void ValidateWorkflowMap(ref XmlDocument itemDom, ref XmlDocument responseDom) {
			// Built as an item action on the item document; results and errors land in
			// responseDom.
			IAction action = _actionsFactory.CreateItemAction("ValidateWorkflowMap", itemDom, responseDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Method for starts cloned instance of a workflow
        /// </summary>
        /// <param name="itemDom">Item xml DOM. The Innovator sent TransferXml DOM</param>
        /// <param name="responseDom">The outdom xml DOM with results of a method</param>
        /// <remarks>Call order: 7</remarks>
        public void StartWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom) {
			// Not obsolete, though it keeps ref parameters; the documents are never reassigned.
			IAction action = _actionsFactory.CreateItemAction("startWorkflow", itemDom, responseDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Method for close workflow
        /// </summary>
        /// <param name="inDom">Item xml DOM</param>
        /// <param name="responseDom">The outdom xml DOM with results of a method</param>
        /// <remarks>Call order: 10</remarks>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public void CloseWorkflow(ref XmlDocument inDom, ref XmlDocument responseDom) {
			// Item action named closeWorkflow, with a lower-case first letter unlike
			// CancelWorkflow.
			IAction action = _actionsFactory.CreateItemAction("closeWorkflow", inDom, responseDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Method for cancel workflow
        /// </summary>
        /// <param name="itemDom">The Innovator sent TransferXml DOM</param>
        /// <param name="responseDom">The outdom xml DOM with results of a method</param>
		public void cancelWorkflow(ref XmlDocument itemDom, ref XmlDocument responseDom) {
			// The method name is lower case but the action name starts with a capital letter; only
			// the string reaches the factory.
			IAction action = _actionsFactory.CreateItemAction("CancelWorkflow", itemDom, responseDom);
			_actionProcessor.Process(action);
		}

		/// <summary>
        /// Evaluate activity manually.
        /// </summary>
        /// <param name="itemDom">Item xml DOM</param>
        /// <param name="responseDom">The outdom xml DOM with results of a method</param>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public void EvaluateActivity(ref XmlDocument itemDom, ref XmlDocument responseDom) {
			// Runs the activity evaluation as an item action; outcomes are written to responseDom.
			IAction action = _actionsFactory.CreateItemAction("EvaluateActivity", itemDom, responseDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Gets assigned activities
        /// </summary>
        /// <param name="inDom">Incoming soap message</param>
        /// <param name="outDom">Outcoming soap message</param>
        /// <remarks>Call order: 12</remarks>
		public void GetAssignedActivities(XmlDocument inDom, XmlDocument outDom) {
			// Built as a SOAP action and not an item action, because the input is the whole
			// incoming SOAP message.
			IAction action = _actionsFactory.CreateSoapAction("GetAssignedActivities", inDom, outDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Executes all escalations (called from Lifecycle agent)
        /// </summary>
        /// <param name="itemDom">The Innovator sent TransferXml DOM</param>
        /// <param name="responseDom">The outdom xml DOM</param>
		public void ExecuteEscalations(XmlDocument itemDom, XmlDocument responseDom) {
			// A SOAP action that works on all pending escalations, not one item.
			IAction action = _actionsFactory.CreateSoapAction("ExecuteEscalations", itemDom, responseDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Executes all reminders (called from Lifecycle agent)
        /// </summary>
        /// <param name="itemDom">The Innovator sent TransferXml DOM</param>
        /// <param name="responseDom">The outdom xml DOM</param>
		public void ExecuteReminders(XmlDocument itemDom, XmlDocument responseDom) {
			// Same pattern as ExecuteEscalations, for reminders.
			IAction action = _actionsFactory.CreateSoapAction("ExecuteReminders", itemDom, responseDom);
			_actionProcessor.Process(action);
		}

        /// <summary>
        /// Method builds process report based on instance data
        /// </summary>
        /// <param name="itemDom">Item xml DOM</param>
        /// <param name="responseDom">The outdom xml DOM</param>
        /// <remarks>Call order: None (Method is called on a Innovator user action)</remarks>
		public void BuildProcessReport(XmlDocument itemDom, XmlDocument responseDom) {
			// An item action, unlike the two agent operations above.
			IAction action = _actionsFactory.CreateItemAction("BuildProcessReport", itemDom, responseDom);
			_actionProcessor.Process(action);
		}
	}
}
